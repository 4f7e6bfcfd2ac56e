/*
 * CsvHelper converter that reads a cell as a Yes/No string: null, empty or any-case "false" gives
 * "No", and every other text gives "Yes".
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using System;

namespace HealthMonitor.LocalStorage.Models
{
    public class RecordingStatusConverter<T> : DefaultTypeConverter
    {
        public override string ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
        {
            if (string.IsNullOrEmpty(text) || (text.ToLower() == "false"))
            {
                return "No";
            }
            else
            {
                return "Yes";
            }

        }
    }
}
