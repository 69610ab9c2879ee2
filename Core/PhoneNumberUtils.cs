using PhoneNumbers;

namespace FetchIT.Core
{
    public static class PhoneNumberUtils
    {
        /// <summary>
        /// Parses the number with the given region: a number with that region's country code comes back in its
        /// national format, any other in international format, and one that cannot be parsed as "".
        /// </summary>
        public static string FormatNumber(string number, string region)
        {
            var util = PhoneNumberUtil.GetInstance();
            try
            {
                var parsed = util.Parse(number, region);
                var format = parsed.CountryCode == util.GetCountryCodeForRegion(region) ? PhoneNumberFormat.NATIONAL : PhoneNumberFormat.INTERNATIONAL;
                return util.Format(parsed, format);
            }
            catch (NumberParseException)
            {
                return "";
            }
        }
    }
}
