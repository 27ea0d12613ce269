/*
 * Keeps one list of double values that callers can read, change or replace.
 */
using System.Collections.Generic;

namespace PelteTor.Communication
{
    public class ModbusDataCache
    {
        /// <summary>
        /// Starts empty rather than null, so reads before any assignment succeed.
        /// </summary>
        public List<double> LastValues { get; set; } = new List<double>();
    }
}
