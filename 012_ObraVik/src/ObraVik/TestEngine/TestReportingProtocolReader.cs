/*
 * Encodes and decodes a length-prefixed binary packet protocol for test reporting. ReadPacket
 * takes one packet from an IBasicStream: a one-byte length, or 0xFF followed by a four-byte
 * length, then a body whose first byte is a TestPacketType, which selects the Packet subclass
 * built from the body. A test-failed body holds a run of typed TestObject records, each parsed by
 * TestObject.Parse moving a shared offset forward. The Synthesize methods build the same layout in
 * reverse, so their output can be fed back through ReadPacket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace ObraVik.TestEngine
{
    public static class TestReportingProtocolReader
    {
        /// <summary>
        /// The only read contract the reader needs; ReadExact treats a Read result of zero or less
        /// as end of stream.
        /// </summary>
        public interface IBasicStream : IDisposable
        {
            int Read(byte[] buffer, int offset, int count);
        }

        #region Incoming packets

        public abstract class Packet
        {
        }

        public class TestMessagePacket : Packet
        {
            public TestMessageSeverity Severity;
            public string Message;

            public TestMessagePacket(TestMessageSeverity severity, string text)
            {
                Severity = severity;
                Message = text;
            }

            /// <summary>
            /// Body is type byte, severity byte, UTF-8 text and a zero terminator. Example: "Hi"
            /// gives a 5-byte body, so the output is [5, 4, severity, 'H', 'i', 0].
            /// </summary>
            public byte[] Synthesize()
            {
                var buffer = new List<byte>();
                buffer.Add((byte)TestPacketType.strpOutputMessage);
                buffer.Add((byte)Severity);
                buffer.AddRange(Encoding.UTF8.GetBytes(Message));
                buffer.Add(0);

                int outputLength = buffer.Count;

                // 0xFF is reserved as the marker for the long form, so a body of exactly 255 bytes
                // must also use it. Example: a 300-byte body becomes 0xFF, then 300 as four bytes
                // in BitConverter's machine byte order, then the body, 305 bytes in all.
                if (outputLength >= 0xFF)
                {
                    buffer.Insert(0, 0xFF);
                    buffer.InsertRange(1, BitConverter.GetBytes(outputLength));
                }
                else
                    buffer.Insert(0, (byte)outputLength);
                return buffer.ToArray();
            }
        }

        public class TestEndedPacket : Packet
        {
            public TestEndedPacket()
            {
            }
        }

        public class TestStartingPacket : Packet
        {
            /// <summary>
            /// Filled from either a 4-byte or an 8-byte ID on the wire, so it is wide enough for
            /// both.
            /// </summary>
            public UInt64 TestID;
            public string TestName;

            public override string ToString()
            {
                if (TestName != null)
                    return TestName;
                // Falls back to the ID as at least eight hex digits, e.g. 255 gives "0x000000ff".
                return string.Format("0x{0:x8}", TestID);
            }
        }


        public class UnknownPacket : Packet
        {
            /// <summary>
            /// Holds the whole body, including the leading type byte.
            /// </summary>
            public byte[] Body;
        }

        public class TestFailedPacket : Packet
        {
            public TestObject[] Objects;

            #region Synthesis helpers

            public TestFailedPacket(TestObject[] testObjects = null)
            {
                this.Objects = testObjects;
            }

            /// <summary>
            /// Layout is the strpTestFailed type byte followed by each object's own encoding; with
            /// null Objects the output is just [1, 5]. The length prefix follows the same one-byte
            /// or 0xFF-plus-four-byte rule as TestMessagePacket.
            /// </summary>
            public byte[] Synthesize()
            {
                var buffer = new List<byte>();
                buffer.Add((byte)TestPacketType.strpTestFailed);
                if (Objects != null)
                    foreach (var obj in Objects)
                        buffer.AddRange(obj.Synthesize());


                int outputLength = buffer.Count;
                if (outputLength >= 0xFF)
                {
                    buffer.Insert(0, 0xFF);
                    buffer.InsertRange(1, BitConverter.GetBytes(outputLength));
                }
                else
                    buffer.Insert(0, (byte)outputLength);
                return buffer.ToArray();
            }
            #endregion


            /// <summary>
            /// These implicit values 0 to 3 are the type bytes on the wire, so reordering the
            /// members changes the protocol.
            /// </summary>
            private enum TestObjectType
            {
                totErrorSummary,
                totErrorDetails,
                totCodeLocation,
                totCallStack,
            }

            /// <summary>
            /// Returns how many bytes lie between offset and the next zero byte, or up to the end
            /// when no zero is found. Example: at an offset that points to 'a' in 'a','b',0 the
            /// result is 2. An offset equal to body.Length is allowed and yields 0, so a string cut
            /// off at the very end reads as empty.
            /// </summary>
            static int StrlenInBlock(byte[] body, int offset)
            {
                if (offset < 0 || offset > body.Length)
                    throw new Exception("Unexpected end of 'test failed' packet");
                for (int i = 0; i < body.Length - offset; i++)
                    if (body[offset + i] == 0)
                        return i;
                return body.Length - offset;
            }

            #region Test events

            [XmlInclude(typeof(TestObject.ErrorSummary))]
            [XmlInclude(typeof(TestObject.ErrorDetails))]
            [XmlInclude(typeof(TestObject.CallStack))]
            [XmlInclude(typeof(TestObject.CodeLocation))]
            public abstract class TestObject
            {
                #region Synthesis helpers

                public abstract IEnumerable<byte> Synthesize();

                #endregion


                /// <summary>
                /// Consumes the type byte before dispatching, so each constructor starts at its own
                /// payload. An unknown type byte returns null with the offset already moved past
                /// that byte. The caller must keep offset inside the body, because the type byte is
                /// read without a bounds check.
                /// </summary>
                public static TestObject Parse(byte[] body, ref int offset)
                {
                    TestObjectType objectType = (TestObjectType)body[offset++];
                    switch (objectType)
                    {
                        case TestObjectType.totErrorSummary:
                            return new ErrorSummary(body, ref offset);
                        case TestObjectType.totErrorDetails:
                            return new ErrorDetails(body, ref offset);
                        case TestObjectType.totCodeLocation:
                            return new CodeLocation(body, ref offset);
                        case TestObjectType.totCallStack:
                            return new CallStack(body, ref offset);
                    }
                    return null;
                }

                public class ErrorSummary : TestObject
                {
                    public string Summary;

                    public ErrorSummary()
                    {
                    }

                    public ErrorSummary(string summary)
                    {
                        Summary = summary;
                    }

                    public ErrorSummary(byte[] body, ref int offset)
                    {
                        int length = StrlenInBlock(body, offset);
                        Summary = Encoding.UTF8.GetString(body, offset, length);
                        // The extra 1 skips the zero terminator; when the string ran to the end of
                        // the body, offset ends one past body.Length, and the next bounds check or
                        // loop test stops there.
                        offset += length + 1;
                    }

                    #region Synthesis helpers

                    public override IEnumerable<byte> Synthesize()
                    {
                        // Type byte, UTF-8 text and a zero byte, the exact inverse of the parsing
                        // constructor; a null Summary is written as an empty string.
                        return new byte[] { (byte)TestObjectType.totErrorSummary }.Concat(Encoding.UTF8.GetBytes(Summary ?? "")).Concat(new byte[1]);
                    }

                    #endregion
                    public override string ToString()
                    {
                        return Summary;
                    }
                }

                public class ErrorDetails : TestObject
                {
                    public string Details;

                    public ErrorDetails()
                    {
                    }

                    public ErrorDetails(byte[] body, ref int offset)
                    {
                        int length = StrlenInBlock(body, offset);
                        Details = Encoding.UTF8.GetString(body, offset, length);
                        offset += length + 1;
                    }

                    public override string ToString()
                    {
                        return Details;
                    }

                    #region Synthesis helpers

                    public override IEnumerable<byte> Synthesize()
                    {
                        return new byte[] { (byte)TestObjectType.totErrorDetails }.Concat(Encoding.UTF8.GetBytes(Details ?? "")).Concat(new byte[1]);
                    }

                    #endregion
                }

                public class CodeLocation : TestObject
                {
                    public string File;
                    public string Function;
                    public int Line;

                    public CodeLocation()
                    {
                    }

                    /// <summary>
                    /// Wire order is Function, then File, each zero-terminated, then a 4-byte line
                    /// number. The check before the integer needs all four bytes to be inside the
                    /// body.
                    /// </summary>
                    public CodeLocation(byte[] body, ref int offset)
                    {
                        int length = StrlenInBlock(body, offset);
                        Function = Encoding.UTF8.GetString(body, offset, length);
                        offset += length + 1;
                        length = StrlenInBlock(body, offset);
                        File = Encoding.UTF8.GetString(body, offset, length);
                        offset += length + 1;
                        if (offset < 0 || offset > body.Length - 4)
                            throw new Exception("Unexpected end of 'test failed' packet");
                        Line = BitConverter.ToInt32(body, offset);
                        offset += 4;
                    }

                    public CodeLocation(string function, string file, int line)
                    {
                        File = file;
                        Function = function;
                        Line = line;
                    }

                    public override string ToString()
                    {
                        // Shows only the file name part of File, e.g. "Foo [main.c:12]" for a full
                        // path ending in main.c.
                        return string.Format("{0} [{1}:{2}]", Function, Path.GetFileName(File), Line);
                    }

                    #region Synthesis helpers

                    public override IEnumerable<byte> Synthesize()
                    {
                        return new byte[] { (byte)TestObjectType.totCodeLocation }.Concat(SynthesizeWithoutTypeWithout());
                    }

                    /// <summary>
                    /// Writes the frame without its type byte; CallStack uses this for its frames,
                    /// since the stack's count byte already says what follows.
                    /// </summary>
                    public IEnumerable<byte> SynthesizeWithoutTypeWithout()
                    {
                        return Encoding.UTF8.GetBytes(Function ?? "").Concat(new byte[1])
                        .Concat(Encoding.UTF8.GetBytes(File ?? "")).Concat(new byte[1])
                        .Concat(BitConverter.GetBytes(Line));
                    }
                    #endregion
                }

                public class CallStack : TestObject
                {
                    public CodeLocation[] Frames;

                    public CallStack()
                    {
                    }

                    /// <summary>
                    /// Payload is a single count byte (0 to 255) followed by that many frames in
                    /// CodeLocation layout, each read with the same shared offset.
                    /// </summary>
                    public CallStack(byte[] body, ref int offset)
                    {
                        if (offset < 0 || offset >= body.Length)
                            throw new Exception("Unexpected end of 'test failed' packet");
                        int length = body[offset++];
                        Frames = new CodeLocation[length];

                        for (int i = 0; i < length; i++)
                            Frames[i] = new CodeLocation(body, ref offset);
                    }

                    public CallStack(CodeLocation[] frames)
                    {
                        Frames = frames;
                    }

                    #region Synthesis helpers

                    public override string ToString()
                    {
                        StringBuilder sb = new StringBuilder();
                        if (Frames != null)
                            foreach (var frame in Frames)
                                sb.AppendLine(frame.ToString());
                        return sb.ToString();
                    }

                    public override IEnumerable<byte> Synthesize()
                    {
                        var frames = Frames ?? new CodeLocation[0];
                        // The count has to fit in one byte, so both the count and the frames
                        // written are capped at 255. Example: 300 frames give a count of 255 and
                        // only the first 255 frames.
                        var result = new byte[] { (byte)TestObjectType.totCallStack, (byte)Math.Min(frames.Length, 255) }.AsEnumerable();
                        foreach (var frame in frames.Take(255))
                            result = result.Concat(frame.SynthesizeWithoutTypeWithout());
                        return result;
                    }

                    #endregion
                }
            }
            #endregion
        }

        #endregion

        #region Incoming packets

        public enum TestOutcome
        {
            Succeeded,
            SuccededWithWarnings,
            Failed,
        }

        /// <summary>
        /// Explicit values are the first body byte on the wire; strpTimestamp and any other value
        /// are returned by ReadPacket as an UnknownPacket.
        /// </summary>
        public enum TestPacketType
        {
            strpTestStartingByID = 1,
            strpTestStartingByName = 2,
            strpTestEnded = 3,
            strpOutputMessage = 4,
            strpTestFailed = 5,
            strpTimestamp = 6,
        }

        #endregion

        #region Outgoing packets

        /// <summary>
        /// Cast straight to and from the severity byte, so the implicit values 0 to 2 are part of
        /// the protocol.
        /// </summary>
        public enum TestMessageSeverity
        {
            tmsInfo,
            tmsWarning,
            tmsError,
        }

        #endregion

        #region Packet I/O

        /// <summary>
        /// Loops because Read may return fewer bytes than asked. Returns false at end of stream,
        /// and whatever was read into the buffer by then is dropped.
        /// </summary>
        static bool ReadExact(IBasicStream stream, byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                int readBytes = stream.Read(buffer, offset, count - offset);
                if (readBytes <= 0)
                    return false;
                offset += readBytes;
            }
            return true;
        }

        /// <summary>
        /// Bodies over 64 KiB are read in chunks into a MemoryStream, so memory grows only as data
        /// arrives, instead of one array of the declared length being allocated before any of it is
        /// read. Length zero gives an empty array.
        /// </summary>
        static byte[] ReadBody(IBasicStream stream, int length)
        {
            const int ChunkSize = 65536;
            if (length <= ChunkSize)
            {
                var small = new byte[length];
                return ReadExact(stream, small, length) ? small : null;
            }

            using (var result = new MemoryStream())
            {
                var chunk = new byte[ChunkSize];
                int remaining = length;
                while (remaining > 0)
                {
                    int count = Math.Min(remaining, chunk.Length);
                    if (!ReadExact(stream, chunk, count))
                        return null;
                    result.Write(chunk, 0, count);
                    remaining -= count;
                }
                return result.ToArray();
            }
        }

        public static Packet ReadPacket(IBasicStream stream)
        {
            var buffer = new byte[4];

            // End of stream before a packet starts gives null, just as a cut-off packet does.
            if (!ReadExact(stream, buffer, 1))
                return null;
            int packetLength;
            if (buffer[0] == 0xFF)
            {
                if (!ReadExact(stream, buffer, 4))
                    return null;
                packetLength = BitConverter.ToInt32(buffer, 0);
            }
            else
                packetLength = buffer[0];

            // Only the four-byte form can give a negative value, when the top bit of the length is
            // set.
            if (packetLength < 0)
                throw new Exception("Unexpected packet length");

            var body = ReadBody(stream, packetLength);
            if (body == null)
                return null;
            // A zero-length packet has no type byte; it also yields null, so callers see it the
            // same as end of stream.
            if (packetLength == 0)
                return null;

            var type = (TestPacketType)body[0];

            switch (type)
            {
                case TestPacketType.strpTestStartingByID:
                    // The body holds the type byte plus either a 4-byte or an 8-byte ID, so 5 and
                    // 9 are the only lengths accepted.
                    if (body.Length == 5)
                        return new TestStartingPacket { TestID = BitConverter.ToUInt32(body, 1) };
                    if (body.Length == 9)
                        return new TestStartingPacket { TestID = BitConverter.ToUInt64(body, 1) };
                    throw new Exception("Unexpected length of 'starting test' packet");
                case TestPacketType.strpTestEnded:
                    return new TestEndedPacket();
                case TestPacketType.strpTestStartingByName:
                    // This case has no terminator check, so every byte after the type byte becomes
                    // part of the name.
                    return new TestStartingPacket() { TestName = Encoding.UTF8.GetString(body, 1, body.Length - 1) };
                case TestPacketType.strpOutputMessage:
                    if (body.Length < 2)
                        throw new Exception("Unexpected length of 'output message' packet");
                    // Everything after the severity byte is decoded, so a trailing zero byte like
                    // the one TestMessagePacket.Synthesize writes stays in Message as a '\0'
                    // character.
                    return new TestMessagePacket((TestMessageSeverity)body[1], Encoding.UTF8.GetString(body, 2, body.Length - 2));
                case TestPacketType.strpTestFailed:
                    // Objects start at offset 1, right after the type byte.
                    return new TestFailedPacket { Objects = ReadTestObjects(body, 1) };
            }
            // Any other type value, strpTimestamp included, is kept raw.
            return new UnknownPacket() { Body = body };
        }

        private static TestFailedPacket.TestObject[] ReadTestObjects(byte[] body, int offset)
        {
            List<TestFailedPacket.TestObject> objects = new List<TestFailedPacket.TestObject>();

            // Stops when the body is used up or Parse meets an unknown type byte. Objects read up
            // to that point are kept, and any bytes left over are ignored.
            while (offset < body.Length)
            {
                TestFailedPacket.TestObject evt = TestFailedPacket.TestObject.Parse(body, ref offset);
                if (evt == null)
                    break;
                objects.Add(evt);
            }
            return objects.ToArray();
        }
        #endregion
    }
}
