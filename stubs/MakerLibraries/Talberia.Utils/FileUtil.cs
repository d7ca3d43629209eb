// Stand-in for the maker's Talberia.Utils library, which no registry serves: only what src/ calls.
using System.IO;

namespace Talberia.Utils
{
    public static class FileUtil
    {
        /// <summary>
        /// Deletes the file when it is there.
        /// </summary>
        public static void ExcluirArquivo(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary>
        /// The same path when no file holds it, else the first free "name (n).ext" beside it.
        /// </summary>
        public static string VersionarNomeArquivoSeNecessario(string path)
        {
            string folder = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            string candidate = path;
            for (int version = 1; File.Exists(candidate); version++)
                candidate = Path.Combine(folder, string.Format("{0} ({1}){2}", name, version, extension));
            return candidate;
        }
    }
}
