// Stand-in for a SQL Server, which cannot be had on these machines: a TDS listener on a loopback
// port that takes one login per connection and accepts it only for the one user name and password
// it was started with. It answers PRELOGIN (no encryption) and LOGIN7, and handles no queries.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public sealed class StandInServer : IDisposable
{
    private const byte ReplyType = 0x04;
    private const byte LastPacket = 0x01;
    private readonly TcpListener _listener;
    private readonly string _userName;
    private readonly string _password;
    private readonly List<TcpClient> _clients = new();

    /// <summary>
    /// Starts listening at once; port 0 lets the system pick, and Port tells the one it got.
    /// </summary>
    public StandInServer(string userName, string password, int port = 0)
    {
        _userName = userName;
        _password = password;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    public int Port { get; }

    public void Stop()
    {
        _listener.Stop();
        lock (_clients)
        {
            _clients.ForEach(client => client.Close());
        }
    }

    public void Dispose() => Stop();

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                lock (_clients)
                {
                    _clients.Add(client);
                }
                _ = Task.Run(() => ServeAsync(client));
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
            // The listener was stopped.
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                await ReadMessageAsync(stream); // PRELOGIN
                await WriteMessageAsync(stream, PreLoginReply());
                var login = await ReadMessageAsync(stream); // LOGIN7
                await WriteMessageAsync(stream, LoginReply(login));
                // Holds the connection until the client closes it.
                while (await ReadMessageAsync(stream) != null)
                {
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Reads the packets of one message and returns their payloads joined, or null at the end of
    /// the stream.
    /// </summary>
    private static async Task<byte[]> ReadMessageAsync(NetworkStream stream)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        do
        {
            if (!await ReadExactlyOrEndAsync(stream, header))
            {
                return null;
            }
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - header.Length];
            if (!await ReadExactlyOrEndAsync(stream, body))
            {
                return null;
            }
            payload.Write(body);
        } while ((header[1] & LastPacket) == 0);
        return payload.ToArray();
    }

    private static async Task<bool> ReadExactlyOrEndAsync(NetworkStream stream, byte[] buffer)
    {
        try
        {
            await stream.ReadExactlyAsync(buffer);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    private static async Task WriteMessageAsync(NetworkStream stream, byte[] payload)
    {
        var packet = new byte[8 + payload.Length];
        packet[0] = ReplyType;
        packet[1] = LastPacket;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
        packet[6] = 1; // packet id
        payload.CopyTo(packet, 8);
        await stream.WriteAsync(packet);
    }

    /// <summary>
    /// VERSION (token 0) and ENCRYPTION (token 1, "not supported"), each as token, offset and
    /// length, then 0xFF, then their data.
    /// </summary>
    private static byte[] PreLoginReply() => new byte[]
    {
        0x00, 0x00, 11, 0x00, 6,
        0x01, 0x00, 17, 0x00, 1,
        0xFF,
        16, 0, 0x10, 0x00, 0, 0,
        0x02,
    };

    private byte[] LoginReply(byte[] login)
    {
        var userName = ReadLoginText(login, 40, false);
        var password = ReadLoginText(login, 44, true);
        var reply = new MemoryStream();
        var writer = new BinaryWriter(reply, Encoding.Unicode);
        bool accepted = userName == _userName && password == _password;
        if (accepted)
        {
            const string programName = "SqlServerStandIn";
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + programName.Length * 2 + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteText(writer, programName, false);
            writer.Write(new byte[] { 16, 0, 0x10, 0x00 });
        }
        else
        {
            var message = $"Login failed for user '{userName}'.";
            var error = new MemoryStream();
            var errorWriter = new BinaryWriter(error, Encoding.Unicode);
            errorWriter.Write(18456);
            errorWriter.Write((byte)1); // state
            errorWriter.Write((byte)14); // class
            WriteText(errorWriter, message, true);
            WriteText(errorWriter, "SqlServerStandIn", false);
            WriteText(errorWriter, "", false);
            errorWriter.Write(1); // line number
            writer.Write((byte)0xAA);
            writer.Write((ushort)error.Length);
            writer.Write(error.ToArray());
        }
        writer.Write((byte)0xFD);
        writer.Write((ushort)(accepted ? 0x0000 : 0x0002));
        writer.Write((ushort)0); // current command
        writer.Write(0L); // row count
        return reply.ToArray();
    }

    /// <summary>
    /// Reads the text whose offset and character count stand at the given place; a password's
    /// bytes are stored with their nibbles swapped, then XOR 0xA5.
    /// </summary>
    private static string ReadLoginText(byte[] login, int place, bool isPassword)
    {
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(place));
        int length = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(place + 2)) * 2;
        var bytes = login.AsSpan(offset, length).ToArray();
        if (isPassword)
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                int clear = bytes[i] ^ 0xA5;
                bytes[i] = (byte)(((clear & 0x0F) << 4) | (clear >> 4));
            }
        }
        return Encoding.Unicode.GetString(bytes);
    }

    private static void WriteText(BinaryWriter writer, string text, bool twoByteCount)
    {
        if (twoByteCount)
        {
            writer.Write((ushort)text.Length);
        }
        else
        {
            writer.Write((byte)text.Length);
        }
        writer.Write(Encoding.Unicode.GetBytes(text));
    }
}
