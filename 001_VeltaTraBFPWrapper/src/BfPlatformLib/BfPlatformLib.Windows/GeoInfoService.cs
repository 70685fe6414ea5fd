/*
 * Reads the current user's home nation from Windows and returns its two-letter ISO code.
 * GetGeoInfoISO2 first asks kernel32 for the user's nation geo ID, then queries that ID's ISO2
 * property into a 100-character buffer.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace BfPlatformLib.Windows
{
    public class GeoInfoService
    {
        enum GeoClass
        {
            Nation = 16,
            Region = 14,
            ALL = 0
        }

        enum SYSGEOTYPE
        {
            /// <summary>
            /// Later members count up from 1, so GEO_ISO2 is 4. The order must match the Windows
            /// numbering.
            /// </summary>
            GEO_NATION = 0x0001,
            GEO_LATITUDE,
            GEO_LONGITUDE,
            GEO_ISO2,
            GEO_ISO3,
            GEO_RFC1766,
            GEO_LCID,
            GEO_FRIENDLYNAME,
            GEO_OFFICIALNAME,
            GEO_TIMEZONES,
            GEO_OFFICIALLANGUAGES,
            GEO_ISO_UN_NUMBER,
            GEO_PARENT,
            GEO_DIALINGCODE,
            GEO_CURRENCYCODE,
            GEO_CURRENCYSYMBOL,
            GEO_NAME,
            GEO_ID
        }

        static class NativeMethods
        {
            [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
            public static extern int GetUserGeoID(GeoClass geoClass);

            [DllImport("kernel32.dll")]
            public static extern int GetGeoInfo(int geoid, int geoType, StringBuilder lpGeoData, int cchData,
                int langid);
        }

        public string GetGeoInfoISO2()
        {
            var nationGeoId = NativeMethods.GetUserGeoID(GeoClass.Nation);
            var buffer = new StringBuilder(100);
            var result = NativeMethods.GetGeoInfo(nationGeoId, (int)SYSGEOTYPE.GEO_ISO2, buffer, buffer.Capacity, 0);
            // GetGeoInfo returns 0 on failure, so any failed lookup becomes an empty string rather
            // than a partial buffer.
            return result == 0 ? string.Empty : buffer.ToString();
        }
    }
}
