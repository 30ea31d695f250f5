/*
 * Finds the folder of the executing assembly from the local path of its code base when that is a
 * file URI, or from its Location otherwise, building a new instance on each GetDataDirectory call.
 */
using System.IO;
using System.Reflection;

namespace SolbeTec.Client.Helper
{
    public class Deployment
    {
        private Deployment()
        {
            var assembly = Assembly.GetExecutingAssembly();

            CodeBase = new System.Uri(assembly.CodeBase);
            var path = CodeBase.IsFile ? CodeBase.LocalPath : assembly.Location;

            Directory = Path.GetDirectoryName(path);
        }

        private System.Uri CodeBase { get; }

        private string Directory { get; }

        public static string GetDataDirectory()
        {
            return new Deployment().Directory;
        }
    }
}
