/*
 * Maps a received message from the server's XML onto an object, and turns a folder mask into a
 * relative path built from that message's date, sender and subject. ResolvePath walks the mask,
 * hands the text between each pair of % signs to ResolveField, then crops every folder name of the
 * result. XmlSerializer fills the properties from the element names in the attributes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace SelveNor.Fta.LegacyXml
{
    [XmlRoot("message")]
    public class XmlMessage
    {
        /// <summary>
        /// Field values have these characters replaced by '_'. The added list covers characters the
        /// platform's own set may lack, such as ':' on Linux. Duplicates do no harm because the set
        /// is only searched with Contains.
        /// </summary>
        private static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToArray();

        [XmlElement("id")]
        public string Id { get; set; }

        [XmlElement("sender")]
        public string Sender { get; set; }

        [XmlElement("subject")]
        public string Subject { get; set; }

        [XmlElement("sent_at")]
        public DateTime SentAt { get; set; }

        [XmlArray("attachments")]
        [XmlArrayItem("attachment")]
        public XmlAttachment[] Attachments { get; set; }

        /// <summary>
        /// The folder of mask for this message: %YYYY% %YY% %MM% %DD% %M% %D% from its date,
        /// %DOMAIN[:n]% %SENDER[:n]% %SUBJECT[:n]% from its sender and subject (cropped to n
        /// characters, with what a file name can't hold replaced by '_'), %% a literal %. Each
        /// folder name is cropped to maxFolderLength. Null when a field is unknown or malformed.
        /// </summary>
        public string ResolvePath(string mask, int maxFolderLength)
        {
            var result = new StringBuilder();
            for (var i = 0; i < mask.Length; i++)
            {
                if (mask[i] != '%')
                {
                    result.Append(mask[i]);
                    continue;
                }
                // A % with no closing % makes the whole mask malformed, so the method returns
                // null.
                var end = mask.IndexOf('%', i + 1);
                if (end < 0)
                {
                    return null;
                }
                // An empty field (%% with end right after i) gives a literal %. Otherwise the name
                // between the signs, such as YYYY or SUBJECT:20, goes to ResolveField.
                var value = end == i + 1 ? "%" : ResolveField(mask.Substring(i + 1, end - i - 1));
                if (value == null)
                {
                    return null;
                }
                result.Append(value);
                // This jumps to the closing %, and the loop's i++ then moves past it.
                i = end;
            }
            // Field values cannot contain separators, because '/' and '\' are among
            // InvalidNameChars, so folders come only from the mask. With maxFolderLength 5,
            // "ab/abcdefg" becomes "ab" and "abcde", joined with the platform's separator.
            var folders = result.ToString().Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Join(Path.DirectorySeparatorChar, folders.Select(f => f.Length > maxFolderLength ? f.Substring(0, maxFolderLength) : f));
        }

        private string ResolveField(string field)
        {
            // Date fields use the machine's local time.
            var date = SentAt.ToLocalTime();
            switch (field)
            {
                case "YYYY": return date.ToString("yyyy", CultureInfo.InvariantCulture);
                case "YY": return date.ToString("yy", CultureInfo.InvariantCulture);
                case "MM": return date.ToString("MM", CultureInfo.InvariantCulture);
                case "DD": return date.ToString("dd", CultureInfo.InvariantCulture);
                // M and D have no leading zero: March gives 3, where MM gives 03.
                case "M": return date.Month.ToString(CultureInfo.InvariantCulture);
                case "D": return date.Day.ToString(CultureInfo.InvariantCulture);
            }
            var parts = field.Split(':');
            var length = int.MaxValue;
            // At most one ':' is allowed, and the count after it must be plain digits
            // (NumberStyles.None rejects signs and spaces) and not 0. SUBJECT:20 crops to 20
            // characters, while SUBJECT:0, SUBJECT:-3 and A:B:C give null. With no count, length
            // stays int.MaxValue and nothing is cropped.
            if (parts.Length > 2 || parts.Length == 2 && (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out length) || length == 0))
            {
                return null;
            }
            string value;
            switch (parts[0])
            {
                // This keeps the part after the first '@'. With no '@', IndexOf gives -1 and the
                // whole sender is kept. A null sender stays null.
                case "DOMAIN": value = Sender?.Substring(Sender.IndexOf('@') + 1); break;
                case "SENDER": value = Sender; break;
                case "SUBJECT": value = Subject; break;
                default: return null;
            }
            // A missing sender or subject becomes an empty string, not null, so the folder name
            // may be empty. Cropping happens before replacement, and each replacement is one
            // character for one.
            return string.Concat((value ?? "").Take(length).Select(c => InvalidNameChars.Contains(c) ? '_' : c));
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} ({1})", Id, Subject);
        }
    }
}
