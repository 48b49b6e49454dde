/*
 * Finds and reads text templates in an HtmlTemplates folder under a given base path. LoadTemplate
 * reads the whole file at the path GetTemplatePath builds.
 */
using System.IO;

namespace Alsano.CommonUtils.Misc
{
    public class TemplateUtils
    {
        public static string LoadTemplate(string executingAssemblyPath,string templateName)
        {
            return File.ReadAllText(GetTemplatePath(executingAssemblyPath,templateName));
        }

        public static string GetTemplatePath(string executingAssemblyPath, string templateName)
        {
            return Path.Combine(executingAssemblyPath, "HtmlTemplates", templateName);
        }
    }
}
