using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.ComponentModel;

namespace Alsano.CommonUtils.Misc
{
    /// <summary>
    /// Provides methods to convert from Csv file line to object and vice versa
    /// </summary>
    public class CsvFormatter
    {
        /// <summary>
        /// Builds a CSV headline from the names of the object's properties
        /// </summary>
        /// <param name="obj">the object to convert to CSV</param>    
        public static string ObjectPropertiesToCsvHeadline(object obj)
        {
            // Column order follows GetProperties, which the line writer uses too, so headers and
            // values line up.
            StringBuilder sb = new StringBuilder();
            var properties = obj.GetType().GetProperties();
            for (int i = 0; i < properties.Length; i++)
            {
                sb.Append(properties[i].Name);
                if (i != properties.Length - 1)
                {
                    sb.Append(",");
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Converts each object's property content to CSV string
        /// </summary>
        /// <param name="obj">the object to convert to CSV</param>    
        public static string ObjectContentToCsvLine(object obj)
        {
            StringBuilder sb = new StringBuilder();
            var properties = obj.GetType().GetProperties();

            for (int i = 0; i < properties.Length; i++)
            {
                sb.Append(Preprocess(properties[i].GetValue(obj)));
                if (i != properties.Length - 1)
                {
                    sb.Append(",");
                }
            }
            return sb.ToString();
        }

        private static string Preprocess(object val)
        {
            if (val == null)
            {
                return string.Empty;
            }
            string str;
            if (val is DateTime)
            {
                // DateTime is written as raw ticks and read back as ticks with Utc kind, so the
                // Kind is not kept.
                str = ((DateTime)val).Ticks.ToString();
            }
            else
            {
                // Quotes are doubled before wrapping, so a"b becomes "a""b".
                str = val.ToString().Replace("\"", "\"\"");
            }

            // A value containing a comma, a quote or a line break is wrapped in quotes.
            if (str.Contains(",") || str.Contains("\"") || str.Contains("\n") || str.Contains("\r"))
            {
                str = "\"" + str + "\"";
            }
            return str;
        }
        /// <summary>
        /// Maps each column of the CSV header to a property name
        /// </summary>
        public static ColumnToPropertyMapping PrepareParseCsvByCsvHeader(string headerContent)
        {
            // A plain split, so quoted header names that contain commas are not supported.
            string[] headerColumns = headerContent.Split(',');
            var mapping = new ColumnToPropertyMapping();
            for (int i = 0; i < headerColumns.Length; i++)
            {
                mapping.AddColumn(i, headerColumns[i]);
            }
            return mapping;
        }

        public static void ObjectFromCsvLine(string csvLineContent, object objectToFill, ColumnToPropertyMapping propertyMapping)
        {
            // Missing trailing columns leave properties untouched; an extra column or an unknown
            // name throws.
            string[] csvLineValues = SplitcsvLine(csvLineContent);
            for (int i = 0; i < csvLineValues.Length; i++)
            {
                string currValue = csvLineValues[i];
                PropertyInfo prop = objectToFill.GetType().GetProperty(propertyMapping.ColumnName(i));

                if (prop.PropertyType == typeof(DateTime) || (prop.PropertyType == typeof(DateTime?) && currValue != ""))
                {
                    DateTime dt = new DateTime(long.Parse(currValue), DateTimeKind.Utc);
                    prop.SetValue(objectToFill, dt);
                }
                else
                {
                    var converter = TypeDescriptor.GetConverter(prop.PropertyType);
                    // Empty strings go to the type converter, which can fail for value types.
                    var convertedVal = converter.ConvertFromString(currValue);
                    prop.SetValue(objectToFill, convertedVal);
                }
            }
        }


        /// <summary>
        /// This method splits a line content to the arguments of the lne seperated by ','.
        /// This method handles fields that contains ',' and '\n' character.
        /// any field that contains a comma (,) or a line break (CR or LF) must be enclosed in double quote. A double quote appearing inside such a field must be escaped by preceding it with another double quote.
        /// </summary>
        private static string[] SplitcsvLine(string csvLineContent)
        {
            if (string.IsNullOrWhiteSpace(csvLineContent))
            {
                return new string[]{};
            }
            // Lines with no quotes take the fast plain split.
            if (!csvLineContent.Contains("\""))
            {
                return csvLineContent.Split(',');
            }

            List<string> retVal = new List<string>();

            int currentOffset = -1;
            // NextOffsetOf uses the line length for "not found" so comparisons stay simple.
            int nextCommaOffset = NextOffsetOf(csvLineContent, ',', 0);
            int nextQuoteOffset = NextOffsetOf(csvLineContent, '"', 0);
            while (currentOffset < csvLineContent.Length)
            {
                if (nextQuoteOffset == csvLineContent.Length || nextCommaOffset < nextQuoteOffset)    // string is not wrapped with '"'
                {
                    var value = csvLineContent.Substring(currentOffset + 1, nextCommaOffset - currentOffset - 1);
                    retVal.Add(value);
                    currentOffset = nextCommaOffset;
                    if (currentOffset < csvLineContent.Length)
                    {
                        nextCommaOffset = NextOffsetOf(csvLineContent, ',', nextCommaOffset + 1);
                    }
                }
                else
                {
                    int offsetOfClosingQuote = nextQuoteOffset;
                    bool validClosingQuote;
                    do
                    {
                        offsetOfClosingQuote = csvLineContent.IndexOf('\"', offsetOfClosingQuote + 1);
                        // A closing quote is one not followed by another quote; a doubled quote is
                        // skipped as an escaped quote.
                        validClosingQuote = offsetOfClosingQuote == -1 || offsetOfClosingQuote == csvLineContent.Length - 1 || csvLineContent[offsetOfClosingQuote + 1] != '\"';
                        if (!validClosingQuote)
                        {
                            offsetOfClosingQuote++;
                        }
                    } while (!validClosingQuote);

                    // An unterminated quoted field is dropped rather than returned.
                    if (offsetOfClosingQuote == -1)    // partial wrapped string - this is the last value
                    {
                        currentOffset = csvLineContent.Length;
                        break;
                    }

                    string value = csvLineContent.Substring(nextQuoteOffset + 1, offsetOfClosingQuote - nextQuoteOffset - 1);
                    value = value.Replace("\"\"", "\""); // replace double quote with single quote
                    retVal.Add(value);
                    // Skips the closing quote, so the offset lands on the comma that follows.
                    currentOffset = offsetOfClosingQuote + 1;
                    if (currentOffset < csvLineContent.Length)
                    {
                        nextQuoteOffset = NextOffsetOf(csvLineContent, '"', currentOffset + 1);
                        nextCommaOffset = NextOffsetOf(csvLineContent, ',', currentOffset + 1);
                    }
                }
            }


            return retVal.ToArray();
        }

        private static int NextOffsetOf(string contentString, char value, int startOffset)
        {
            var retval = contentString.IndexOf(value, startOffset);
            if (retval == -1)
            {
                retval = contentString.Length;
            }
            return retval;
        }
    }

    public class ColumnToPropertyMapping
    {
        Dictionary<int, string> _map;

        public ColumnToPropertyMapping()
        {
            _map = new Dictionary<int, string>();
        }

        public void AddColumn(int columnNumber, string columnHeader)
        {
            _map.Add(columnNumber, columnHeader);
        }

        public string ColumnName(int columnNumber)
        {
            return _map[columnNumber];
        }
    }
}
