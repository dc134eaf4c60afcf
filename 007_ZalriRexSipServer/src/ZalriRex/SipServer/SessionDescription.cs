/*
 * Holds an SDP body as its list of non-empty lines. It reads and rewrites only the direction
 * attribute of the first audio media section, or the session-level one. Parsing turns CRLF into LF
 * and drops blank lines, and ToBytes joins the lines with CRLF and a final CRLF. A round trip
 * therefore normalises line endings, and Clone and text comparison work on that normalised form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalriRex.SipServer
{
    /// <summary>
    /// An SDP body (RFC 4566) as the server relays it between call legs; the only thing it reads or
    /// changes is the direction of the audio stream (a=sendrecv / sendonly / recvonly / inactive).
    /// </summary>
    public partial class SessionDescription
    {
        public const string MimeType = "application/sdp";

        /// <summary>
        /// The member names equal the SDP attribute values, so Enum.TryParse on the text after "a="
        /// recognises a direction; notfound marks that none was given.
        /// </summary>
        public enum SessionDirection { inactive, sendonly, recvonly, sendrecv, notfound }

        private readonly List<string> m_Lines;

        public SessionDescription(byte[] body)
        {
            string text = body == null ? "" : Encoding.UTF8.GetString(body);
            // Both LF and CRLF bodies give the same lines; empty lines are dropped.
            m_Lines = text.Replace("\r\n", "\n").Split('\n').Where(l => l.Length > 0).ToList();
        }

        /// <summary>The direction of the first audio stream (its own attribute, else the session's), notfound when none is given.</summary>
        public SessionDirection VoiceDirection
        {
            get
            {
                // Attributes before the first m= line are session-level. Only the first m=audio
                // section's attributes count as audio, and reading stops at the next m= after it.
                // Example: "a=sendrecv", "m=audio ...", "a=sendonly" gives sendonly. Without the
                // audio attribute it gives sendrecv.
                SessionDirection session = SessionDirection.notfound, audio = SessionDirection.notfound;
                bool inAudio = false, inMedia = false;
                foreach (string line in m_Lines)
                {
                    if (line.StartsWith("m=", StringComparison.Ordinal))
                    {
                        if (inAudio)
                            break;
                        inMedia = true;
                        inAudio = line.StartsWith("m=audio", StringComparison.Ordinal);
                        continue;
                    }
                    SessionDirection d;
                    if (line.StartsWith("a=", StringComparison.Ordinal) && Enum.TryParse(line.Substring(2).Trim(), out d) && d != SessionDirection.notfound)
                    {
                        if (!inMedia)
                            session = d;
                        else if (inAudio)
                            audio = d;
                    }
                }
                return audio != SessionDirection.notfound ? audio : session;
            }
            set
            {
                // With no m=audio line the description is left unchanged.
                int audio = m_Lines.FindIndex(l => l.StartsWith("m=audio", StringComparison.Ordinal));
                if (audio < 0)
                    return;
                int end = m_Lines.FindIndex(audio + 1, l => l.StartsWith("m=", StringComparison.Ordinal));
                if (end < 0)
                    end = m_Lines.Count;
                // Removes the direction attributes of the audio section, walking backwards so
                // RemoveAt does not shift lines not yet visited. end shrinks with each removal.
                for (int i = end - 1; i > audio; i--)
                {
                    SessionDirection d;
                    if (m_Lines[i].StartsWith("a=", StringComparison.Ordinal) && Enum.TryParse(m_Lines[i].Substring(2).Trim(), out d))
                    {
                        m_Lines.RemoveAt(i);
                        end--;
                    }
                }
                // Removes every direction attribute before the m=audio line, including the
                // session-level ones. Each removal moves both the audio and end indexes down by
                // one.
                for (int i = audio; i >= 0; i--)
                {
                    SessionDirection d;
                    if (i < audio && m_Lines[i].StartsWith("a=", StringComparison.Ordinal) && Enum.TryParse(m_Lines[i].Substring(2).Trim(), out d))
                    {
                        m_Lines.RemoveAt(i);
                        audio--;
                        end--;
                    }
                }
                // The new attribute goes at the end of the audio section. Setting notfound only
                // removes the existing ones.
                if (value != SessionDirection.notfound)
                    m_Lines.Insert(end, "a=" + value);
            }
        }

        public bool IsEmpty { get { return m_Lines.Count == 0; } }

        public SessionDescription Clone()
        {
            // Rebuilt from the serialised bytes, so the copy shares no line list with the
            // original.
            return new SessionDescription(ToBytes());
        }

        public byte[] ToBytes()
        {
            // An empty description serialises to zero bytes, with no lone CRLF.
            return m_Lines.Count == 0 ? new byte[0] : Encoding.UTF8.GetBytes(string.Join("\r\n", m_Lines) + "\r\n");
        }

        public override string ToString()
        {
            return Encoding.UTF8.GetString(ToBytes());
        }
    }
}
