// EdpKit example: packs an OneNET EDP connect request and a ping, then parses
// the packets a device would receive (a connect response and a command request).
// Usage: dotnet run --project examples/EdpKitExample -- DEVICE_ID AUTH_KEY
using OneNET.Models;

if (args.Length < 2)
{
    Console.WriteLine("usage: EdpKitExample DEVICE_ID AUTH_KEY");
    return 1;
}
var kit = EdpKit.GetInstance();

static string Hex(EdpKit.EdpBuff b) => Convert.ToHexString(b._data, 0, (int)b._write_pos);

Console.WriteLine("connect request: " + Hex(kit.PacketConnect1(args[0], args[1])));
Console.WriteLine("ping request:    " + Hex(kit.PacketPing()));

// received from the server in one read: a connect response (20 02 00 00: accepted)
// and a command request (A0, remaining length 0x11, cmdid "cmd01", request "LED=ON")
byte[] received = Convert.FromHexString("20020000" + "A011" + "0005" + "636D643031" + "00000006" + "4C45443D4F4E");
var rx = new EdpKit.EdpBuff();
kit.WriteBytes(ref rx, received, (uint)received.Length);

EdpKit.EdpBuff pkg;
while ((pkg = kit.GetEdpPacket(ref rx)) != null)
{
    Console.Write("received " + Hex(pkg) + ": ");
    switch (kit.EdpPacketType(ref pkg))
    {
        case EdpKit.MSG_ID.CONNRESP:
            int rtn = kit.UnpackConnectResp(ref pkg);
            Console.WriteLine("connect response, return code " + rtn + (rtn == 0 ? " (accepted)" : ""));
            break;
        case EdpKit.MSG_ID.CMDREQ:
            byte[] cmdid = null, req = null;
            ushort cmdid_len = 0;
            uint req_len = 0;
            int ret = kit.UnpackCmdReq(ref pkg, ref cmdid, ref cmdid_len, ref req, ref req_len);
            Console.WriteLine(ret != 0 ? "bad command request " + ret
                : $"command request, cmdid \"{System.Text.Encoding.UTF8.GetString(cmdid)}\", request \"{System.Text.Encoding.UTF8.GetString(req)}\" ({req_len} bytes)");
            break;
        default:
            Console.WriteLine("other packet");
            break;
    }
}
return 0;
