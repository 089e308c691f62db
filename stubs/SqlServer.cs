// Stand-in for SQL Server: a TDS server on 127.0.0.1:1433, where "(local)" goes, that answers only
// what the two parts send and takes any sign-in. It keeps dbo.media in memory, and each FILESTREAM
// value as a file named by its row's mediaId in the folder given as its argument.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Reassembles each message from packets, answers by packet type, and sends each reply as one
/// packet; it picks INSERT or SELECT by pattern alone, where SQL Server parses and checks
/// statements.
/// </summary>
internal static class SqlServer
{
    private const String context = "GET_FILESTREAM_TRANSACTION_CONTEXT()";
    private static readonly Byte[] collation = { 9, 4, 0xD0, 0, 0x34 };
    private static readonly List<Dictionary<String, String>> media = new List<Dictionary<String, String>>();
    private static String filestreamFolder;

    private static void Main(String[] args)
    {
        filestreamFolder = Path.GetFullPath(args[0]);
        var listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        while (true)
        {
            var stream = listener.AcceptTcpClient().GetStream();
            new Thread(() => Serve(stream)).Start();
        }
    }

    private static void Serve(NetworkStream stream)
    {
        var client = new BinaryReader(stream);
        var descriptor = new Byte[8];
        while (true)
        {
            // A message is one or more packets; the last has status bit 0x01.
            var message = new MemoryStream();
            Byte[] header;
            do
            {
                header = client.ReadBytes(8);
                if (header.Length < 8) return;
                var packet = client.ReadBytes((header[2] << 8 | header[3]) - 8);
                message.Write(packet, 0, packet.Length);
            } while ((header[1] & 1) == 0);
            var request = new BinaryReader(new MemoryStream(message.ToArray()), Encoding.Unicode);
            var body = new MemoryStream();
            var reply = new BinaryWriter(body, Encoding.Unicode);
            if (header[0] == 0x0E || header[0] == 0x03) request.ReadBytes(request.ReadInt32() - 4); // ALL_HEADERS
            switch (header[0])
            {
                case 0x12: // PRELOGIN: version 10.0, encryption not supported
                    reply.Write(new Byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 10, 0, 0, 0, 0, 0, 2 });
                    break;
                case 0x10: // LOGIN7: the collation, LOGINACK for TDS 7.3, DONE
                    EnvChange(reply, 7, collation, new Byte[0]);
                    reply.Write(new Byte[] { 0xAD, 10, 0, 1, 0x73, 0x0B, 0, 3, 0, 10, 0, 0, 0 });
                    Done(reply, 0);
                    break;
                case 0x0E: // transaction manager: 5 begin, 7 commit, 8 rollback
                    var kind = request.ReadUInt16();
                    if (kind == 5)
                    {
                        new Random().NextBytes(descriptor);
                        // Where SQL Server gives a descriptor for a real transaction, this is
                        // eight random bytes per connection, later returned as the FILESTREAM
                        // context.
                        EnvChange(reply, 8, descriptor, new Byte[0]);
                    }
                    else
                    {
                        EnvChange(reply, (Byte) (kind + 2), new Byte[0], descriptor);
                    }
                    Done(reply, 0);
                    break;
                case 0x03: // RPC sp_executesql: the statement, its declarations, then the values
                    request.ReadBytes(6);
                    var values = new Dictionary<String, String>();
                    ReadParameter(request, values);
                    var statement = values[""];
                    while (request.BaseStream.Position < request.BaseStream.Length) ReadParameter(request, values);
                    Execute(statement, values, descriptor, reply);
                    break;
            }
            var length = body.Length + 8;
            stream.Write(new Byte[] { 4, 1, (Byte) (length >> 8), (Byte) length, 0, 0, 1, 0 }, 0, 8);
            body.WriteTo(stream);
        }
    }

    private static void ReadParameter(BinaryReader request, Dictionary<String, String> values)
    {
        var name = new String(request.ReadChars(request.ReadByte()));
        request.ReadByte();
        var type = request.ReadByte();
        // UNIQUEIDENTIFIER: BYTE lengths; NVARCHAR and VARCHAR: USHORT lengths and a collation.
        request.ReadBytes(type == 0x24 ? 1 : 7);
        var value = request.ReadBytes(type == 0x24 ? request.ReadByte() : request.ReadUInt16());
        values[name] = type == 0x24 ? new Guid(value).ToString()
                     : (type == 0xE7 ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(value);
    }

    private static String[] Names(String list)
    {
        return list.Split(',').Select(name => name.Trim().Trim('[', ']')).ToArray();
    }

    private static void Execute(String statement, Dictionary<String, String> values, Byte[] descriptor, BinaryWriter reply)
    {
        var insert = Regex.Match(statement, @"^INSERT \[dbo\]\.\[media\]\((.*)\) VALUES\s*\((.*)\)");
        if (insert.Success)
        {
            var row = Names(insert.Groups[1].Value).Zip(Names(insert.Groups[2].Value), (column, parameter) => new { column, parameter })
                                                    .ToDictionary(pair => pair.column, pair => values[pair.parameter]);
            lock (media) media.Add(row);
            Done(reply, 1);
            return;
        }
        var select = Regex.Match(statement, @"^SELECT (.*) FROM .* WHERE (.*) = (@\w+)");
        var columns = select.Groups[1].Value.Split(',').Select(column => column.Trim()).ToArray();
        var key = Names(select.Groups[2].Value)[0];
        List<Dictionary<String, String>> rows;
        lock (media) rows = media.Where(row => row[key] == values[select.Groups[3].Value]).ToList();
        reply.Write((Byte) 0x81);
        reply.Write((UInt16) columns.Length);
        // Each column: user type, flags, VARBINARY(8000) or NVARCHAR(8000) with collation, no name.
        foreach (var column in columns)
        {
            // Where SQL Server sends each column's real type and name, this sends every column as
            // VARBINARY(8000) or NVARCHAR(8000) with an empty name.
            reply.Write(new Byte[] { 0, 0, 0, 0, 0, 0, column == context ? (Byte) 0xA5 : (Byte) 0xE7, 0x40, 0x1F });
            if (column != context) reply.Write(collation);
            reply.Write((Byte) 0);
        }
        foreach (var row in rows)
        {
            reply.Write((Byte) 0xD1);
            foreach (var column in columns)
            {
                var value = column == context ? descriptor
                          : Encoding.Unicode.GetBytes(column.EndsWith(".PathName()") ? Path.Combine(filestreamFolder, row["mediaId"])
                                                                                     : row[Names(column)[0]]);
                reply.Write((UInt16) value.Length);
                reply.Write(value);
            }
        }
        Done(reply, rows.Count);
    }

    private static void EnvChange(BinaryWriter reply, Byte type, Byte[] newValue, Byte[] oldValue)
    {
        reply.Write((Byte) 0xE3);
        reply.Write((UInt16) (3 + newValue.Length + oldValue.Length));
        reply.Write(type);
        reply.Write((Byte) newValue.Length);
        reply.Write(newValue);
        reply.Write((Byte) oldValue.Length);
        reply.Write(oldValue);
    }

    private static void Done(BinaryWriter reply, Int64 count)
    {
        reply.Write((Byte) 0xFD);
        reply.Write((UInt16) 0x10);
        reply.Write((UInt16) 0);
        reply.Write(count);
    }
}
