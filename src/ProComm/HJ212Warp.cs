/*
 * Plain data holders with no parsing or building logic: a named numeric reading with a record time
 * (the creation time by default) and a state, and a message whose header fields map to XML
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using PelteTor.Logger;
using PelteTor.Common;

namespace PelteTor.Communication
{
    public class CNetData
    {
        public string Name = "";
        public double Value = 0;
        public DateTime RecordTime = DateTime.Now;
        public CNetDataState State = CNetDataState.Normal;
    }

    public class HJ212Message
    {
        [XmlAttribute("QN")]
        public string QN { get; set; } = "";

        [XmlAttribute("ST")]
        public string ST { get; set; } = "";

        [XmlAttribute("CN")]
        public string CN { get; set; } = "";

        [XmlAttribute("PW")]
        public string PW { get; set; } = "";

        [XmlAttribute("MN")]
        public string MN { get; set; } = "";

        [XmlAttribute("Flag")]
        public string Flag { get; set; } = "";

        /// <summary>
        /// Length is a public field rather than a property, but XmlSerializer still writes it as
        /// the Length attribute.
        /// </summary>
        [XmlAttribute("Length")]
        public int Length = 0;

        [XmlAttribute("CRC")]
        public string CRC { get; set; } = "";

        /// <summary>
        /// CPs has no attribute mark, so XmlSerializer writes it as a child element holding one
        /// element per string.
        /// </summary>
        public List<string> CPs { get; set; } = new List<string>();
    }
}
