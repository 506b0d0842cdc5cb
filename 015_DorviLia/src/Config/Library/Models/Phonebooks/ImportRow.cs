/*
 * Builds one phonebook entry from a split text row by matching each cell to the column name at the
 * same position. Each string field is capped at 2048 characters by its attribute.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.Phonebooks
{
    public class ImportRow
    {
        /// <summary>
        /// Returns -1 for null or empty input, the parsed number after trimming, and 0 for any
        /// other text. For example, " 512 " gives 512, "" gives -1 and "abc" gives 0.
        /// </summary>
        private int IntParse(string value)
        {
            if (String.IsNullOrEmpty(value)) return -1;
            if (int.TryParse(value.Trim(), out int output)) return output;
            return 0;
        }

        [StringLength(2048)]
        public string Category { get; set; }

        [StringLength(2048)]
        public string Name { get; set; }

        [StringLength(2048)]
        public string SipUri { get; set; }

        [StringLength(2048)]
        public string H323Uri { get; set; }
        
        public int Bandwidth { get; set; }

        public ImportRow()
        {

        }

        /// <summary>
        /// Header names are matched case-insensitively, and unknown headers are ignored. Cells past
        /// the last header are dropped, so 6 cells with 5 headers read only 5. Columns missing from
        /// the header leave their property null, or leave Bandwidth at 0. If a header name repeats,
        /// the later cell wins.
        /// </summary>
        public ImportRow(string[] data, string[] header)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (i >= header.Length) break;
                string value = data[i];

                switch (header[i].ToLower())
                {
                    case "category":
                        Category = value;
                        break;

                    case "name":
                        Name = value;
                        break;

                    case "sip":
                        SipUri = value;
                        break;

                    case "h323":
                        H323Uri = value;
                        break;

                    case "bandwidth":
                        Bandwidth = IntParse(value);
                        break;
                }
            }
        }
    }
}
