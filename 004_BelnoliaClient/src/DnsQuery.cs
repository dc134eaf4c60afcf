using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Belnolia.Client
{
    /// <summary>Operation code of a DNS message header.</summary>
    public enum DnsOpcode : ushort
    {
        Query = 0,
        InverseQuery = 1,
        Status = 2
    }

    /// <summary>Record types that the lookup turns into Dns* objects.</summary>
    public enum DnsRecordType : ushort
    {
        A = 1,
        NS = 2,
        SOA = 6,
        SRV = 33
    }

    /// <summary>
    /// One resource record of a DNS answer: its header fields, and where its data lies in the
    /// message buffer (names in the data may point anywhere in that buffer).
    /// </summary>
    internal class DnsResourceRecord
    {
        internal string m_Name;
        internal ushort m_Type;
        internal ushort m_Class;
        internal uint m_Ttl;
        internal byte[] m_DataBuffer;
        internal int m_DataOffset;
        internal int m_DataLength;

        internal DnsResourceRecord(byte[] buffer, ref int offset)
        {
            m_Name = new DnsName(buffer, ref offset).ToString();
            m_Type = (ushort)(buffer[offset] << 8 | buffer[offset + 1]);
            m_Class = (ushort)(buffer[offset + 2] << 8 | buffer[offset + 3]);
            m_Ttl = (uint)(buffer[offset + 4] << 24 | buffer[offset + 5] << 16 | buffer[offset + 6] << 8 | buffer[offset + 7]);
            m_DataLength = buffer[offset + 8] << 8 | buffer[offset + 9];
            offset += 10;
            if (offset + m_DataLength > buffer.Length)
                throw new InvalidOperationException();
            m_DataBuffer = buffer;
            m_DataOffset = offset;
            offset += m_DataLength;
        }
    }

    /// <summary>Base of the parsed records: the name they belong to and their time to live.</summary>
    public class DnsBase
    {
        internal DnsResourceRecord m_Resource;

        internal DnsBase(DnsResourceRecord resource)
        {
            m_Resource = resource;
        }

        public string Name { get { return m_Resource.m_Name; } }

        public int TimeToLive { get { return (int)m_Resource.m_Ttl; } }
    }

    /// <summary>
    /// Sends one DNS question over UDP to a server and returns the A, NS, SOA and SRV records of
    /// its answer section (other record types are skipped).
    /// </summary>
    public static class DnsQuery
    {
        private static readonly Random s_Ids = new Random();

        public static IList<DnsBase> Lookup(IPEndPoint server, string name, DnsRecordType type, int timeoutMilliseconds)
        {
            ushort id;
            lock (s_Ids)
                id = (ushort)s_Ids.Next(ushort.MaxValue);
            byte[] request = new byte[512];
            int length = 0;
            var header = new DnsHeader(id, DnsOpcode.Query);
            header.RequestCount = 1;
            header.ToBuffer(request, ref length);
            new DnsName(name).ToBuffer(request, ref length);
            request[length++] = (byte)((ushort)type >> 8);
            request[length++] = (byte)type;
            request[length++] = 0;
            request[length++] = 1; // class IN

            byte[] reply;
            using (var udp = new UdpClient(server.AddressFamily))
            {
                udp.Client.ReceiveTimeout = timeoutMilliseconds;
                udp.Send(request, length, server);
                IPEndPoint from = null;
                reply = udp.Receive(ref from);
            }

            int offset = 0;
            var answer = new DnsHeader(reply, ref offset);
            if (!answer.IsResponse || reply[0] != request[0] || reply[1] != request[1])
                throw new InvalidOperationException("Not an answer to the question sent");
            for (int i = 0; i < answer.RequestCount; i++)
            {
                new DnsName(reply, ref offset);
                offset += 4;
            }
            var records = new List<DnsBase>();
            for (int i = 0; i < answer.ResponseCount; i++)
            {
                var record = new DnsResourceRecord(reply, ref offset);
                switch ((DnsRecordType)record.m_Type)
                {
                    case DnsRecordType.A: records.Add(new DnsA(record)); break;
                    case DnsRecordType.NS: records.Add(new DnsNS(record)); break;
                    case DnsRecordType.SOA: records.Add(new DnsSOA(record)); break;
                    case DnsRecordType.SRV: records.Add(new DnsSRV(record)); break;
                }
            }
            return records;
        }
    }
}
