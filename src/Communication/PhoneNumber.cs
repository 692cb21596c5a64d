/*
 * Parses a phone number into an international prefix, a three-digit operator prefix and the
 * remaining digits, or keeps it verbatim when it is empty or marked custom. The constructor sends
 * country parsing to ReadNumber_IT, which uses the instance regex and throws on input that doesn't
 * match. CompleteNumber rebuilds the text from whichever form was stored, and the static
 * isValidNumber tests a string against the same pattern without building an object.
 */
using System.Text.RegularExpressions;
using SmsServer.Communication;
using SmsServer.Communication.CommunicationExceptions;

namespace SmsServer.Communication
{
    public class PhoneNumber
    {
        public enum CountryNumber
        {
            ITALY = 39,
            CUSTOM = 400
        }

        #region declares
        /// <summary>
        /// Accepts an optional plus sign with exactly two digits, then 9 or 10 digits and nothing
        /// else; "+393331234567" matches with iprefix "+39", while spaces or dashes make it fail.
        /// </summary>
        private const string PHONE_NUMBER_REGEX = @"^(?<iprefix>\+\d{2})?(?<number>\d{9,10})$";
        private Regex m_phoneNumberRegex;
        #endregion

        /// <summary>
        /// Each read builds a new empty instance; the empty string takes the custom path, so its
        /// CompleteNumber is "".
        /// </summary>
        public static PhoneNumber NoNumber
        {
            get { return new PhoneNumber(""); }
        }

        #region Properties
        private CountryNumber m_internationalPrefix;

        public CountryNumber InternationalPrefix
        {
            get { return m_internationalPrefix; }
        }

        private string m_operatorPrefix;

        public string OperatorPrefix
        {
            get { return m_operatorPrefix; }
        }

        private string m_number;
        private string m_customNumber;

        public string Number
        {
            get { return m_number; }
        }

        /// <summary>
        /// Parsed numbers are rejoined: prefix 39, operator "333" and number "1234567" give
        /// "+393331234567", whether or not the input carried the prefix.
        /// </summary>
        public string CompleteNumber
        {
            get
            {
                if (m_internationalPrefix == CountryNumber.CUSTOM)
                {
                    return m_customNumber;
                }
                return "+" + ((int)m_internationalPrefix).ToString() + m_operatorPrefix + m_number;
            }
        }
        #endregion

        #region Costructors
        public PhoneNumber(string number) : this(number, PhoneNumber.CountryNumber.ITALY)
        {
        }
        public PhoneNumber(string number, CountryNumber country)
        {
            m_phoneNumberRegex = new Regex(PHONE_NUMBER_REGEX);
            
            // Empty input skips parsing entirely, whatever country was asked for.
            if (number == "" || country == PhoneNumber.CountryNumber.CUSTOM)
            {
                m_internationalPrefix = PhoneNumber.CountryNumber.CUSTOM;
                m_customNumber = number;
                return;
            }

            switch (country)
            {
                case CountryNumber.ITALY:
                    ReadNumber_IT(number, country);
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Only the shared pattern decides the result, for any country value; empty input is
        /// rejected before the regex runs.
        /// </summary>
        public static bool isValidNumber(string number, CountryNumber country)
        {
            if (number == "")
            {
                return false;
            }
            
            Regex phoneNumberRegex = new Regex(PHONE_NUMBER_REGEX);

            Match m = phoneNumberRegex.Match(number);
            return m.Success;
        }

        public static bool isValidNumber(string number)
        {
            return isValidNumber(number, PhoneNumber.CountryNumber.ITALY);
        }

        private bool ReadNumber_IT(string number, CountryNumber country)
        {
            if (number == "")
            {
                return false;
            }

            Match m = m_phoneNumberRegex.Match(number);
            if (m.Success && m.Groups["iprefix"].Value != "")
            {
                // short.Parse accepts the leading plus, so "+39" becomes 39; two digits can never
                // produce CUSTOM (400), and a code such as 44 is kept as an undefined enum value.
                m_internationalPrefix = (CountryNumber)short.Parse(m.Groups["iprefix"].Value);
                m_operatorPrefix = m.Groups["number"].Value.Substring(0, 3);
                m_number = m.Groups["number"].Value.Substring(3);
                return true;
            }
            else if (m.Success)
            {
                m_internationalPrefix = CountryNumber.ITALY;
                m_operatorPrefix = m.Groups["number"].Value.Substring(0, 3);
                m_number = m.Groups["number"].Value.Substring(3);
                // Without a prefix Italy is assumed; the return value only reports whether a
                // prefix was present, and the constructor ignores it.
                return false;
            }
            else
            {
                throw new CommunicationException("Numero di telefono non valido.\n"+number);
            }
        }
        #endregion
    }
}
