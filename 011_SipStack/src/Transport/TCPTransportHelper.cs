/*
 * Frames complete SIP messages out of a TCP byte stream. ProcessReceive skips leading bytes below
 * 'A' and finds the blank line ending the headers with GetStringPosition. It asks GetContentLength
 * for the body size, which scans header names through _findHeader. It returns a copy of headers
 * plus body only once all of it is buffered; otherwise it returns null so the caller can wait for
 * more bytes.
 */
using System;
using System.Text;

namespace SipStack.Transport
{
    internal static class TcpTransportHelper
    {
        public const string SIP_HEADER_CONTENTLENGTH = "Content-Length";
        public const string SIP_COMPACTHEADER_CONTENTLENGTH = "l";

        private const string SIP_EOL = "\r\n";
        private const string SIP_MESSAGE_DELIMITER = SIP_EOL + SIP_EOL;

        public static readonly Char[] WhiteSpaceChars = new Char[]
        {
            '\u0000', '\u0001', '\u0002', '\u0003', '\u0004', '\u0005', '\u0006', '\u0007',
            '\u0008', '\u0009', '\u000A', '\u000B', '\u000C', '\u000D', '\u000E', '\u000F',
            '\u0010', '\u0011', '\u0012', '\u0013', '\u0014', '\u0015', '\u0016', '\u0017',
            '\u0018', '\u0019', '\u0020', '\u001A', '\u001B', '\u001C', '\u001D', '\u001E',
            '\u001F', '\u007F', '\u0085', '\u2028', '\u2029'
        };

        /// <summary>
        /// Advances inHeaderPosn while bytes match HeaderBytes, accepting each byte as stored or
        /// plus 0x20, so uppercase ASCII letters also match lowercase. A mismatch drops progress to
        /// 0. A full match sets the flag and leaves inHeaderPosn at the array length, so the caller
        /// must reset it before calling again.
        /// </summary>
        private static void _findHeader(Byte data, Byte[] HeaderBytes, ref Int32 inHeaderPosn, ref Boolean possibleHeaderFound)
        {
            if (data == HeaderBytes[inHeaderPosn] || data == (HeaderBytes[inHeaderPosn] + 0x20))
            {
                inHeaderPosn++;

                if (inHeaderPosn == HeaderBytes.Length)
                {
                    possibleHeaderFound = true;
                }
            }
            else
            {
                inHeaderPosn = 0;
            }
        }

        public static Byte[] ProcessReceive(Byte[] receiveBuffer, Int32 start, Int32 length, out Int32 bytesSkipped)
        {
            for (; start < length; start++)
            {
                // Skips bytes below 65 ('A'), such as CR, LF or spaces between messages, so
                // framing starts at the first letter.
                if (receiveBuffer[start] >= 65) break;
            }
            // start is an index, so this equals the count of skipped bytes only when the caller
            // passed 0.
            bytesSkipped = start;

            if (start < length)
            {
                var headerPosn = GetStringPosition(receiveBuffer, start, length, SIP_MESSAGE_DELIMITER);
                if (headerPosn != -1)
                {
                    var contentLength = GetContentLength(receiveBuffer, start, headerPosn);
                    // Measured from start: with start 2, the delimiter at 100 and Content-Length
                    // 50, the message is 100 - 2 + 4 + 50 = 152 bytes. Int64 keeps the sum from
                    // overflowing when the length is Int32.MaxValue.
                    Int64 messageLength = (Int64)headerPosn - start + SIP_MESSAGE_DELIMITER.Length + contentLength;
                    // length is used as an end index; while fewer bytes than the message needs are
                    // present, null is returned and the caller waits for more.
                    if (length - start >= messageLength)
                    {
                        var messageItem = new byte[(Int32)messageLength];
                        System.Buffer.BlockCopy(receiveBuffer, start, messageItem, 0, (Int32)messageLength);
                        return messageItem;
                    }
                }
            }
            return null;
        }

        public static Int32 GetContentLength(Byte[] buffer, Int32 start, Int32 end)
        {
            if (buffer == null || start > end || buffer.Length < end)
            {
                return 0;
            }

            // Find Content-Length header.    
            var longHeaderBytes = Encoding.UTF8.GetBytes(SIP_EOL + SIP_HEADER_CONTENTLENGTH.ToUpper());
            // Both patterns begin with CRLF, so only a name at the start of a header line matches,
            // never text in the start line. They are uppercased to suit _findHeader's case
            // folding.
            var shortHeaderBytes = Encoding.UTF8.GetBytes(SIP_EOL + SIP_COMPACTHEADER_CONTENTLENGTH.ToUpper());

            Int32 findHeaderLongPosn = 0;
            Int32 findHeaderShortPosn = 0;
            Boolean possibleHeaderFound = false;
            Int32 valueStartPosn = 0;

            for (Int32 posn = start; posn < end; posn++)
            {
                if (possibleHeaderFound)
                {
                    // After a name matches, only spaces or tabs may come before the colon. Any
                    // other byte cancels the candidate, as with the 'o' after the compact 'L' in a
                    // Location header.
                    if (buffer[posn] == ':')
                    {
                        valueStartPosn = posn + 1;
                        break;
                    }
                    else if (buffer[posn] == 32 || buffer[posn] == 9)
                    {
                        // Skip linear white space.
                        continue;
                    }
                    else
                    {
                        possibleHeaderFound = false;
                        findHeaderLongPosn = 0;
                        findHeaderShortPosn = 0;
                    }
                }

                _findHeader(buffer[posn], longHeaderBytes, ref findHeaderLongPosn, ref possibleHeaderFound);
                _findHeader(buffer[posn], shortHeaderBytes, ref findHeaderShortPosn, ref possibleHeaderFound);
            }

            if (valueStartPosn != 0)
            {
                String contentLength = null;
                for (Int32 posn = valueStartPosn; posn < end; posn++)
                {
                    // Leading spaces and tabs are skipped until the first digit; after that any
                    // non-digit, space included, ends the value, so ' 12\r\n' gives 12.
                    if (contentLength != null || (buffer[posn] != 32 && buffer[posn] != 9))
                    {
                        // Found first non white space character.
                        if (buffer[posn] < 48 || buffer[posn] > 57)
                        {
                            break;
                        }
                        else
                        {
                            contentLength += ((Char)buffer[posn]).ToString();
                        }
                    }
                } //end of for loop

                  // Return content length if could be determined.
                // Values beyond the Int32 range are reported as Int32.MaxValue.
                if (!IsNullOrBlank(contentLength))
                {
                    Int32 value;
                    if (Int32.TryParse(contentLength, out value))
                    {
                        return value;
                    }
                    return Int32.MaxValue;
                }
            }
            // A missing or non-numeric header yields 0, so the message is framed as having no
            // body.
            return 0;
        }

        public static Int32 GetStringPosition(Byte[] buffer, Int32 startPosition, Int32 endPosition, String find)
        {
            if (buffer == null || buffer.Length == 0 || find == null)
            {
                return -1;
            }

            byte[] findbytes = Encoding.UTF8.GetBytes(find);
            int counter = 0;

            for (Int32 posn = startPosition; posn < endPosition; posn++)
            {
                if (buffer[posn] == findbytes[counter])
                {
                    counter++;
                }
                else
                {
                    counter = 0;
                }

                if (counter == findbytes.Length)
                {
                    // Returns the index of the match's first byte; a delimiter whose last byte is
                    // at 103 gives 100.
                    return posn - findbytes.Length + 1;
                }
            }
            return -1;
        }

        public static Boolean IsNullOrBlank(String s)
        {
            // Trims with WhiteSpaceChars rather than the default set, so the listed control
            // characters also count as blank.
            if (s == null || s.Trim(WhiteSpaceChars).Length == 0)
            {
                return true;
            }
            return false;
        }

    }
}
