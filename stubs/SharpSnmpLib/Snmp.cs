// Stands in for Lextm.SharpSnmpLib, which the NuGet registry here does not serve: only what
// SNMPAppender calls, sending a real BER-encoded SNMPv1 SetRequest over UDP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Lextm.SharpSnmpLib
{
  /// <summary>
  /// SNMP protocol versions.
  /// </summary>
  public enum VersionCode
  {
      V1 = 0
  }

  /// <summary>
  /// A value that encodes itself as one BER type-length-value.
  /// </summary>
  public abstract class SnmpData
  {
      internal abstract byte[] ToBer();

      internal static byte[] Tlv(byte tag, params byte[][] parts)
      {
          byte[] body = parts.SelectMany(p => p).ToArray();
          List<byte> result = new List<byte> { tag };
          if (body.Length < 0x80)
          {
              result.Add((byte)body.Length);
          }
          else
          {
              byte[] length = BitConverter.GetBytes(body.Length).Reverse().SkipWhile(b => b == 0).ToArray();
              result.Add((byte)(0x80 | length.Length));
              result.AddRange(length);
          }
          result.AddRange(body);
          return result.ToArray();
      }

      internal static byte[] Integer(int value)
      {
          byte[] bytes = BitConverter.GetBytes(value).Reverse().ToArray();
          int skip = 0;
          // Two's complement in the fewest bytes: drop a leading byte that only repeats the sign.
          while ((skip < 3) && (((bytes[skip] == 0x00) && (bytes[skip + 1] < 0x80)) || ((bytes[skip] == 0xFF) && (bytes[skip + 1] >= 0x80))))
          {
              skip++;
          }
          return Tlv(0x02, bytes.Skip(skip).ToArray());
      }
  }

  /// <summary>
  /// An INTEGER value.
  /// </summary>
  public class Integer32 : SnmpData
  {
      private readonly int value;

      public Integer32(int value)
      {
          this.value = value;
      }

      internal override byte[] ToBer()
      {
          return Integer(value);
      }
  }

  /// <summary>
  /// An OCTET STRING value, such as a community.
  /// </summary>
  public class OctetString : SnmpData
  {
      private readonly byte[] value;

      public OctetString(string value)
      {
          this.value = Encoding.UTF8.GetBytes(value);
      }

      internal override byte[] ToBer()
      {
          return Tlv(0x04, value);
      }
  }

  /// <summary>
  /// An OBJECT IDENTIFIER given in dotted form, e.g. "1.3.6.1.2.1".
  /// </summary>
  public class ObjectIdentifier : SnmpData
  {
      private readonly uint[] arcs;

      public ObjectIdentifier(string text)
      {
          arcs = text.Trim('.').Split('.').Select(uint.Parse).ToArray();
      }

      internal override byte[] ToBer()
      {
          // The first two arcs share one number; each number is written base 128, high bit on all
          // but its last byte.
          IEnumerable<ulong> numbers = new[] { arcs[0] * 40UL + arcs[1] }.Concat(arcs.Skip(2).Select(a => (ulong)a));
          List<byte> body = new List<byte>();
          foreach (ulong number in numbers)
          {
              List<byte> digits = new List<byte> { (byte)(number & 0x7F) };
              for (ulong rest = number >> 7; rest > 0; rest >>= 7)
              {
                  digits.Insert(0, (byte)(0x80 | (rest & 0x7F)));
              }
              body.AddRange(digits);
          }
          return Tlv(0x06, body.ToArray());
      }
  }

  /// <summary>
  /// One variable binding: an OID and its value.
  /// </summary>
  public class Variable
  {
      private readonly ObjectIdentifier id;
      private readonly SnmpData data;

      public Variable(ObjectIdentifier id, SnmpData data)
      {
          this.id = id;
          this.data = data;
      }

      internal byte[] ToBer()
      {
          return SnmpData.Tlv(0x30, id.ToBer(), data.ToBer());
      }
  }
}

namespace Lextm.SharpSnmpLib.Messaging
{
  /// <summary>
  /// Sends SNMP requests and waits for their responses.
  /// </summary>
  public static class Messenger
  {
      private static int lastRequestId = Environment.TickCount & 0x3FFFFFFF;

      /// <summary>
      /// Sends a SetRequest of the variables and waits for the GetResponse with the same
      /// request-id; throws when none comes within the timeout or when it reports an error.
      /// </summary>
      public static void Set(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
      {
          int requestId = Interlocked.Increment(ref lastRequestId);
          byte[] request = SnmpData.Tlv(0x30,
              SnmpData.Integer((int)version),
              community.ToBer(),
              SnmpData.Tlv(0xA3,
                  SnmpData.Integer(requestId),
                  SnmpData.Integer(0),
                  SnmpData.Integer(0),
                  SnmpData.Tlv(0x30, variables.Select(v => v.ToBer()).ToArray())));

          using (UdpClient udp = new UdpClient(endpoint.AddressFamily))
          {
              udp.Send(request, request.Length, endpoint);
              DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
              while (true)
              {
                  int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                  if ((left <= 0) || !udp.Client.Poll(left * 1000, SelectMode.SelectRead))
                  {
                      throw new TimeoutException("No SNMP response from " + endpoint + " within " + timeout + " ms.");
                  }
                  IPEndPoint from = null;
                  byte[] response = udp.Receive(ref from);

                  // Message: SEQUENCE { version, community, GetResponse-PDU { request-id, error-status, error-index, ... } }
                  int position = 0;
                  Header(response, ref position);
                  for (int skip = 0; skip < 2; skip++)
                  {
                      // Skips version and community; not "position += Header(...)", which adds to the
                      // position read before Header moves it.
                      int length = Header(response, ref position);
                      position += length;
                  }
                  Header(response, ref position);
                  if (ReadInt(response, ref position) != requestId)
                  {
                      continue;
                  }
                  int errorStatus = ReadInt(response, ref position);
                  if (errorStatus != 0)
                  {
                      throw new InvalidOperationException("SNMP agent " + endpoint + " answered with error-status " + errorStatus + " at index " + ReadInt(response, ref position) + ".");
                  }
                  return;
              }
          }
      }

      /// <summary>
      /// Reads the tag and length of the BER value at the position, leaves the position at its
      /// content and returns the content's length.
      /// </summary>
      private static int Header(byte[] data, ref int position)
      {
          int length = data[position + 1];
          position += 2;
          if (length >= 0x80)
          {
              int count = length & 0x7F;
              length = 0;
              for (int i = 0; i < count; i++)
              {
                  length = (length << 8) | data[position++];
              }
          }
          return length;
      }

      private static int ReadInt(byte[] data, ref int position)
      {
          int length = Header(data, ref position);
          int value = (data[position] >= 0x80) ? -1 : 0;
          for (int end = position + length; position < end; position++)
          {
              value = (value << 8) | data[position];
          }
          return value;
      }
  }
}
