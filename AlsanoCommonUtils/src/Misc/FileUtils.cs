/*
 * Holds file helper constants; ContentTypes.Xlsx is the standard MIME type for .xlsx spreadsheet
 * files.
 */
namespace Alsano.CommonUtils.Misc
{
    public static class FileUtils
    {
        
        public static class ContentTypes
        {
            public const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        }
    }
}
