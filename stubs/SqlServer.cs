// Stands in for SQL Server: answers Mono's SqlClient (TDS 7.4) on 127.0.0.1:1433
// and runs its statements on an in-memory SQLite database loaded from a SQL file.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

class SqlServer
{
    private static readonly byte[] m_Collation = { 9, 4, 0xD0, 0, 0x34 };
    private static SqliteConnection m_Database;

    public static void Main(string[] args)
    {
        m_Database = new SqliteConnection("Data Source=:memory:");
        m_Database.Open();
        m_Database.CreateFunction("Year", (string date) => DateTime.Parse(date).Year);
        new SqliteCommand(File.ReadAllText(args[0]), m_Database).ExecuteNonQuery();

        TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        while (true)
        {
            // Clients are served one at a time on this thread, unlike SQL Server, which serves
            // many connections at once.
            using (TcpClient client = listener.AcceptTcpClient())
            {
                try
                {
                    Serve(client.GetStream());
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }
    }

    // Answers one message after another until the client hangs up
    private static void Serve(NetworkStream stream)
    {
        BinaryReader input = new BinaryReader(stream);
        while (true)
        {
            // A message may span several packets; the last one has status bit 0 set
            MemoryStream message = new MemoryStream();
            byte[] header;
            do
            {
                header = input.ReadBytes(8);
                if (header.Length < 8)
                {
                    return;
                }
                message.Write(input.ReadBytes((header[2] << 8 | header[3]) - 8));
            } while ((header[1] & 1) == 0);

            BinaryWriter reply = new BinaryWriter(new MemoryStream());
            reply.Write(new byte[] { 4, 1, 0, 0, 0, 0, 1, 0 });
            if (header[0] == 0x12)
            {
                // PRELOGIN: VERSION, then ENCRYPTION = not supported
                reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
            }
            else if (header[0] == 0x10)
            {
                // LOGIN7: ENVCHANGE with the collation, LOGINACK for TDS 7.4, DONE
                reply.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
                reply.Write(m_Collation);
                reply.Write(new byte[] { 0, 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 15, 0, 0, 0 });
                WriteDone(reply, 0);
            }
            else if (header[0] == 3)
            {
                Execute(new BinaryReader(new MemoryStream(message.ToArray())), reply);
            }
            else
            {
                // Any other packet type, such as a plain SQL batch, gets no reply at all, unlike
                // SQL Server, which answers every request.
                continue;
            }

            byte[] packet = ((MemoryStream)reply.BaseStream).ToArray();
            packet[2] = (byte)(packet.Length >> 8);
            packet[3] = (byte)packet.Length;
            stream.Write(packet);
        }
    }

    // Runs an sp_executesql RPC: the statement, its parameter list, then int parameters
    private static void Execute(BinaryReader rpc, BinaryWriter reply)
    {
        rpc.BaseStream.Position = rpc.ReadInt32() + 6;
        SqliteCommand command = new SqliteCommand(null, m_Database);
        while (rpc.BaseStream.Position < rpc.BaseStream.Length)
        {
            string name = Encoding.Unicode.GetString(rpc.ReadBytes(rpc.ReadByte() * 2));
            rpc.ReadByte();
            if (rpc.ReadByte() == 0xE7)
            {
                rpc.ReadBytes(7);
                string text = Encoding.Unicode.GetString(rpc.ReadBytes(rpc.ReadUInt16()));
                command.CommandText = command.CommandText == "" ? text : command.CommandText;
            }
            else
            {
                rpc.ReadBytes(2);
                // Every parameter that is not NVARCHAR is read as a 4-byte int whatever its
                // declared type, unlike SQL Server, which honours the sent type.
                command.Parameters.AddWithValue(name, rpc.ReadInt32());
            }
        }

        using (SqliteDataReader reader = command.ExecuteReader())
        {
            // The first row, if any, gives the column types
            bool more = reader.Read();
            reply.Write((byte)0x81);
            reply.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // User type, flags, then NVARCHAR(4000) or FLTN(8)
                reply.Write(new byte[] { 0, 0, 0, 0, 1, 0 });
                if (reader.GetFieldType(i) == typeof(string))
                {
                    reply.Write(new byte[] { 0xE7, 0x40, 0x1F });
                    reply.Write(m_Collation);
                }
                else
                {
                    // Every column that is not text is sent as an 8-byte float, so integer columns
                    // arrive as double, unlike SQL Server, which keeps the column's own type.
                    reply.Write(new byte[] { 0x6D, 8 });
                }
                reply.Write((byte)reader.GetName(i).Length);
                reply.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
            }

            int count = 0;
            for (; more; more = reader.Read(), count++)
            {
                reply.Write((byte)0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    object value = reader.GetValue(i);
                    if (value is string)
                    {
                        byte[] text = Encoding.Unicode.GetBytes((string)value);
                        reply.Write((ushort)text.Length);
                        reply.Write(text);
                    }
                    else
                    {
                        reply.Write((byte)8);
                        reply.Write(Convert.ToDouble(value));
                    }
                }
            }
            WriteDone(reply, count);
        }
    }

    private static void WriteDone(BinaryWriter reply, long count)
    {
        reply.Write(new byte[] { 0xFD, 0x10, 0, 0, 0 });
        reply.Write(count);
    }
}
