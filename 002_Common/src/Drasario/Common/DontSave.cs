/*
 * Holds two tag-name strings and a shared, writable Enabled flag.
 */
namespace Drasario.Common
{
    public class DontSave
    {
        public static readonly string TagName = "DontSave";
        public static readonly string ReloadAfterSaveTagName = "ReloadAfterSave";

        public static bool Enabled = true;
    }
}
