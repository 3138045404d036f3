/*
 * Holds fixed product identity strings and the per-user registry path under which RegistryWriter
 * records uninstall information.
 */
namespace Obvezo
{
    static class Brand
    {
        public const string Product = "norrerio CLI";
        public const string Tagline = "OBVEZO CLI · 终端里的 AI 编程伙伴";
        public const string Version = "0.2.112";
        public const string Publisher = "Obvezo";
        public const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ObvezoCLI";
    }
}
