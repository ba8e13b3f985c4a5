// Stand-in for the Yandex.Metrica analytics library, which the package registry does not serve.
// It holds only the members the app calls, and sends nothing anywhere.
using System.Collections.Generic;

namespace Yandex.Metrica
{
    public static class YandexMetrica
    {
        public static void Activate(string apiKey)
        {
        }

        public static void ReportExit()
        {
        }

        public static void ReportEvent(string name)
        {
        }

        public static void ReportEvent<TValue>(string name, Dictionary<string, TValue> parameters)
        {
        }
    }
}
