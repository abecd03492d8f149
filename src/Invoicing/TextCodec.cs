/*
 * Converts XML text to and from bytes and keeps byte order marks as they were. DecodeText trusts a
 * UTF-8 or UTF-16 mark over the declared encoding and strips it. EncodeText and WithMark write
 * without a mark unless the original bytes began with the mark of the target encoding.
 */
namespace App.Invoicing
{
    using System;
    using System.Linq;
    using System.Text;

    internal static class TextCodec
    {
        private static readonly Encoding[] MarkedEncodings = { new UTF8Encoding(true), new UnicodeEncoding(false, true), new UnicodeEncoding(true, true) };

        internal static String DecodeText(Byte[] bytes, String declaredEncoding)
        {
            Encoding marked = MarkedEncodings.FirstOrDefault(encoding => HasMark(bytes, encoding));
            // For example, bytes starting FF FE with a declared encoding of utf-8 are read as
            // little-endian UTF-16 from offset 2.
            Encoding encoding = marked ?? GetEncoding(declaredEncoding);
            Int32 offset = marked == null ? 0 : marked.GetPreamble().Length;
            return encoding.GetString(bytes, offset, bytes.Length - offset);
        }

        internal static Byte[] EncodeText(String text, String declaredEncoding, Byte[] currentBytes)
        {
            Encoding encoding = GetEncoding(declaredEncoding);
            return WithMark(encoding.GetBytes(text), encoding, currentBytes);
        }

        internal static Encoding GetEncoding(String name)
        {
            // A null or blank name means UTF-8; an unknown name makes Encoding.GetEncoding throw.
            Encoding encoding = String.IsNullOrWhiteSpace(name) ? Encoding.UTF8 : Encoding.GetEncoding(name.Trim());
            // UTF-8 and UTF-16 are rebuilt without a preamble, and code page 1201 keeps UTF-16
            // big-endian, so GetBytes output never carries a mark of its own.
            return encoding is UTF8Encoding ? new UTF8Encoding(false) : encoding is UnicodeEncoding ? new UnicodeEncoding(encoding.CodePage == 1201, false) : encoding;
        }

        internal static Byte[] WithMark(Byte[] bytes, Encoding encoding, Byte[] original)
        {
            // The mark comes from a fresh encoding for the code page because the one passed in may
            // have had its preamble removed by GetEncoding.
            Byte[] mark = Encoding.GetEncoding(encoding.CodePage).GetPreamble();
            return original != null && mark.Length != 0 && HasMark(original, mark) ? mark.Concat(bytes).ToArray() : bytes;
        }

        private static Boolean HasMark(Byte[] bytes, Encoding encoding)
        {
            return HasMark(bytes, Encoding.GetEncoding(encoding.CodePage).GetPreamble());
        }

        private static Boolean HasMark(Byte[] bytes, Byte[] mark)
        {
            // An empty mark, as single-byte encodings have, never matches.
            return mark.Length != 0 && bytes.Length >= mark.Length && bytes.Take(mark.Length).SequenceEqual(mark);
        }
    }
}
