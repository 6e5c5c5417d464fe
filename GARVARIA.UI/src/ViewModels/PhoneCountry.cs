/*
 * Models one entry of a phone country-code picker. Each instance stores a two-letter ISO code, a
 * country name and a dial code, works out a flag string from the ISO code once when it is built,
 * and formats a label made of the flag, the dial code and the name. The static All list is filled
 * when the type is first used, so every entry runs the constructor and its flag conversion at that
 * point. Instances are immutable after construction, so the flag and label always match the stored
 * codes. Several entries share a dial code, for example "+1" for Canada and the United States and
 * "+7" for Kazakhstan and Russia, so the dial code alone does not identify one entry.
 */
using System.Collections.Generic;

namespace GARVARIA.UI.ViewModels
{
    /// <summary>
    /// Represents a country in the phone country code dropdown.
    /// Display: "🇺🇸  +1  United States"
    /// Selected value: "+1"   (dial code only)
    /// </summary>
    public sealed class PhoneCountry
    {
        /// <summary>
        /// The arguments are stored without validation, so null or malformed values are kept
        /// exactly as given. Only the flag conversion checks its input, and for a bad ISO code it
        /// returns an empty flag instead of throwing. Because every property is get-only, these
        /// three values and the flag worked out from them are fixed for the life of the instance.
        /// </summary>
        public PhoneCountry(string isoCode, string countryName, string dialCode)
        {
            // The ISO code keeps the caller's casing. Only the flag conversion upper-cases its
            // copy, so "us" is stored as "us" but yields the same flag as "US". Code that compares
            // IsoCode values must therefore handle case itself.
            IsoCode     = isoCode;
            // The name is stored as given and is used only as the last part of DisplayName. A null
            // name is not rejected; string interpolation renders it as nothing, so the label would
            // end after the dial code and its two trailing spaces.
            CountryName = countryName;
            // The dial code is kept exactly as given, leading plus sign included. It appears in
            // the label between the flag and the name. In All its length ranges from two
            // characters ("+1", "+7") to seven ("+441481"), so code that parses or trims it cannot
            // rely on a fixed width.
            DialCode    = dialCode;
            // The flag is built from the constructor parameter rather than the IsoCode property,
            // so the order of these assignments does not matter. Working it out once here, instead
            // of in a getter, means each read of FlagEmoji or DisplayName returns the stored
            // string without repeating the code-point arithmetic.
            FlagEmoji   = IsoToEmoji(isoCode);
        }

        /// <summary>ISO 3166-1 alpha-2 code, e.g. "US".</summary>
        public string IsoCode { get; }

        /// <summary>Human-readable country name.</summary>
        public string CountryName { get; }

        /// <summary>
        /// E.164 dial code, e.g. "+1".
        /// This is the value that gets appended to the phone number.
        /// </summary>
        public string DialCode { get; }

        /// <summary>Unicode regional-indicator flag, e.g. "🇺🇸".</summary>
        public string FlagEmoji { get; }

        /// <summary>
        /// Full label shown in the ComboBox dropdown.
        /// Example: "🇺🇸  +1  United States"
        /// </summary>
        public string DisplayName => $"{FlagEmoji}  {DialCode}  {CountryName}";

        /// <summary>
        /// Returning the label lets any control that shows an item by calling ToString display
        /// "flag  code  name" without a template. DisplayName is an expression-bodied property, so
        /// the string is rebuilt on every call rather than cached. When the flag is empty, the text
        /// starts with the two separator spaces, for example "  +1  Canada".
        /// </summary>
        public override string ToString() => DisplayName;

        // Converts a two-letter ISO country code to its Unicode emoji flag.
        private static string IsoToEmoji(string iso)
        {
            // A null, empty or whitespace-only value, or any length other than two, returns an
            // empty flag instead of throwing. A two-character value that only partly contains
            // whitespace, such as " A", passes this check and is converted like any other pair of
            // characters.
            if (string.IsNullOrWhiteSpace(iso) || iso.Length != 2)
                return string.Empty;

            // Invariant upper-casing maps 'a' to 'z' onto 'A' to 'Z' the same way under every
            // culture. As a result, the subtractions below give 0 to 25 for ASCII letters whatever
            // the current locale is. The string stays two characters long, so the two indexes that
            // follow are in range.
            var upper = iso.ToUpperInvariant();

            // Unicode places the 26 regional indicator symbols for A to Z at consecutive code
            // points starting at 0x1F1E6. Each letter's offset from 'A' is added to that base.
            // Worked example for "US": 'U' − 'A' = 20, so 0x1F1E6 + 20 = 0x1F1FA.
            int first  = 0x1F1E6 + (upper[0] - 'A');
            // The second letter is mapped the same way: for "US", 'S' − 'A' = 18 gives 0x1F1E6 +
            // 18 = 0x1F1F8. Characters outside A to Z are not rejected. A digit such as '1' (49)
            // gives 49 − 65 = −16, so 0x1F1E6 − 16 = 0x1F1D6, which lies outside the regional
            // indicator block.
            int second = 0x1F1E6 + (upper[1] - 'A');

            // Both code points lie above U+FFFF, so each call to ConvertFromUtf32 returns a
            // surrogate pair and the flag string is four UTF-16 chars long. Any two input
            // characters give values between 0x1F1E6 − 0x41 = 0x1F1A5 and 0x1F1E6 + 0xFFFF − 0x41
            // = 0x2F1A4. These are all valid code points outside the surrogate range, so this call
            // does not throw for any input that passes the length check.
            return char.ConvertFromUtf32(first) + char.ConvertFromUtf32(second);
        }

        // All countries sorted by name — the ComboBox binds to this collection.
        public static IReadOnlyList<PhoneCountry> All { get; } = new List<PhoneCountry>
        {
            new("AF", "Afghanistan",              "+93"),
            new("AL", "Albania",                  "+355"),
            new("DZ", "Algeria",                  "+213"),
            new("AS", "American Samoa",           "+1684"),
            new("AD", "Andorra",                  "+376"),
            new("AO", "Angola",                   "+244"),
            new("AI", "Anguilla",                 "+1264"),
            new("AG", "Antigua and Barbuda",      "+1268"),
            new("AR", "Argentina",                "+54"),
            new("AM", "Armenia",                  "+374"),
            new("AW", "Aruba",                    "+297"),
            new("AU", "Australia",                "+61"),
            new("AT", "Austria",                  "+43"),
            new("AZ", "Azerbaijan",               "+994"),
            new("BS", "Bahamas",                  "+1242"),
            new("BH", "Bahrain",                  "+973"),
            new("BD", "Bangladesh",               "+880"),
            new("BB", "Barbados",                 "+1246"),
            new("BY", "Belarus",                  "+375"),
            new("BE", "Belgium",                  "+32"),
            new("BZ", "Belize",                   "+501"),
            new("BJ", "Benin",                    "+229"),
            new("BM", "Bermuda",                  "+1441"),
            new("BT", "Bhutan",                   "+975"),
            new("BO", "Bolivia",                  "+591"),
            new("BA", "Bosnia and Herzegovina",   "+387"),
            new("BW", "Botswana",                 "+267"),
            new("BR", "Brazil",                   "+55"),
            new("IO", "British Indian Ocean Territory", "+246"),
            new("VG", "British Virgin Islands",   "+1284"),
            new("BN", "Brunei",                   "+673"),
            new("BG", "Bulgaria",                 "+359"),
            new("BF", "Burkina Faso",             "+226"),
            new("BI", "Burundi",                  "+257"),
            new("KH", "Cambodia",                 "+855"),
            new("CM", "Cameroon",                 "+237"),
            new("CA", "Canada",                   "+1"),
            new("CV", "Cape Verde",               "+238"),
            new("KY", "Cayman Islands",           "+1345"),
            new("CF", "Central African Republic", "+236"),
            new("TD", "Chad",                     "+235"),
            new("CL", "Chile",                    "+56"),
            new("CN", "China",                    "+86"),
            new("CX", "Christmas Island",         "+61"),
            new("CC", "Cocos Islands",            "+61"),
            new("CO", "Colombia",                 "+57"),
            new("KM", "Comoros",                  "+269"),
            new("CK", "Cook Islands",             "+682"),
            new("CR", "Costa Rica",               "+506"),
            new("HR", "Croatia",                  "+385"),
            new("CU", "Cuba",                     "+53"),
            new("CW", "Curacao",                  "+599"),
            new("CY", "Cyprus",                   "+357"),
            new("CZ", "Czech Republic",           "+420"),
            new("CD", "Democratic Republic of the Congo", "+243"),
            new("DK", "Denmark",                  "+45"),
            new("DJ", "Djibouti",                 "+253"),
            new("DM", "Dominica",                 "+1767"),
            new("DO", "Dominican Republic",       "+1809"),
            new("TL", "East Timor",               "+670"),
            new("EC", "Ecuador",                  "+593"),
            new("EG", "Egypt",                    "+20"),
            new("SV", "El Salvador",              "+503"),
            new("GQ", "Equatorial Guinea",        "+240"),
            new("ER", "Eritrea",                  "+291"),
            new("EE", "Estonia",                  "+372"),
            new("ET", "Ethiopia",                 "+251"),
            new("FK", "Falkland Islands",         "+500"),
            new("FO", "Faroe Islands",            "+298"),
            new("FJ", "Fiji",                     "+679"),
            new("FI", "Finland",                  "+358"),
            new("FR", "France",                   "+33"),
            new("PF", "French Polynesia",         "+689"),
            new("GA", "Gabon",                    "+241"),
            new("GM", "Gambia",                   "+220"),
            new("GE", "Georgia",                  "+995"),
            new("DE", "Germany",                  "+49"),
            new("GH", "Ghana",                    "+233"),
            new("GI", "Gibraltar",                "+350"),
            new("GR", "Greece",                   "+30"),
            new("GL", "Greenland",                "+299"),
            new("GD", "Grenada",                  "+1473"),
            new("GU", "Guam",                     "+1671"),
            new("GT", "Guatemala",                "+502"),
            new("GG", "Guernsey",                 "+441481"),
            new("GN", "Guinea",                   "+224"),
            new("GW", "Guinea-Bissau",            "+245"),
            new("GY", "Guyana",                   "+592"),
            new("HT", "Haiti",                    "+509"),
            new("HN", "Honduras",                 "+504"),
            new("HK", "Hong Kong",                "+852"),
            new("HU", "Hungary",                  "+36"),
            new("IS", "Iceland",                  "+354"),
            new("IN", "India",                    "+91"),
            new("ID", "Indonesia",                "+62"),
            new("IR", "Iran",                     "+98"),
            new("IQ", "Iraq",                     "+964"),
            new("IE", "Ireland",                  "+353"),
            new("IM", "Isle of Man",              "+441624"),
            new("IL", "Israel",                   "+972"),
            new("IT", "Italy",                    "+39"),
            new("CI", "Ivory Coast",              "+225"),
            new("JM", "Jamaica",                  "+1876"),
            new("JP", "Japan",                    "+81"),
            new("JE", "Jersey",                   "+441534"),
            new("JO", "Jordan",                   "+962"),
            new("KZ", "Kazakhstan",               "+7"),
            new("KE", "Kenya",                    "+254"),
            new("KI", "Kiribati",                 "+686"),
            new("XK", "Kosovo",                   "+383"),
            new("KW", "Kuwait",                   "+965"),
            new("KG", "Kyrgyzstan",               "+996"),
            new("LA", "Laos",                     "+856"),
            new("LV", "Latvia",                   "+371"),
            new("LB", "Lebanon",                  "+961"),
            new("LS", "Lesotho",                  "+266"),
            new("LR", "Liberia",                  "+231"),
            new("LY", "Libya",                    "+218"),
            new("LI", "Liechtenstein",            "+423"),
            new("LT", "Lithuania",                "+370"),
            new("LU", "Luxembourg",               "+352"),
            new("MO", "Macau",                    "+853"),
            new("MK", "Macedonia",                "+389"),
            new("MG", "Madagascar",               "+261"),
            new("MW", "Malawi",                   "+265"),
            new("MY", "Malaysia",                 "+60"),
            new("MV", "Maldives",                 "+960"),
            new("ML", "Mali",                     "+223"),
            new("MT", "Malta",                    "+356"),
            new("MH", "Marshall Islands",         "+692"),
            new("MR", "Mauritania",               "+222"),
            new("MU", "Mauritius",                "+230"),
            new("YT", "Mayotte",                  "+262"),
            new("MX", "Mexico",                   "+52"),
            new("FM", "Micronesia",               "+691"),
            new("MD", "Moldova",                  "+373"),
            new("MC", "Monaco",                   "+377"),
            new("MN", "Mongolia",                 "+976"),
            new("ME", "Montenegro",               "+382"),
            new("MS", "Montserrat",               "+1664"),
            new("MA", "Morocco",                  "+212"),
            new("MZ", "Mozambique",               "+258"),
            new("MM", "Myanmar",                  "+95"),
            new("NA", "Namibia",                  "+264"),
            new("NR", "Nauru",                    "+674"),
            new("NP", "Nepal",                    "+977"),
            new("NL", "Netherlands",              "+31"),
            new("NC", "New Caledonia",            "+687"),
            new("NZ", "New Zealand",              "+64"),
            new("NI", "Nicaragua",                "+505"),
            new("NE", "Niger",                    "+227"),
            new("NG", "Nigeria",                  "+234"),
            new("NU", "Niue",                     "+683"),
            new("KP", "North Korea",              "+850"),
            new("MP", "Northern Mariana Islands", "+1670"),
            new("NO", "Norway",                   "+47"),
            new("OM", "Oman",                     "+968"),
            new("PK", "Pakistan",                 "+92"),
            new("PW", "Palau",                    "+680"),
            new("PS", "Palestine",                "+970"),
            new("PA", "Panama",                   "+507"),
            new("PG", "Papua New Guinea",         "+675"),
            new("PY", "Paraguay",                 "+595"),
            new("PE", "Peru",                     "+51"),
            new("PH", "Philippines",              "+63"),
            new("PN", "Pitcairn",                 "+64"),
            new("PL", "Poland",                   "+48"),
            new("PT", "Portugal",                 "+351"),
            new("PR", "Puerto Rico",              "+1787"),
            new("QA", "Qatar",                    "+974"),
            new("CG", "Republic of the Congo",    "+242"),
            new("RE", "Reunion",                  "+262"),
            new("RO", "Romania",                  "+40"),
            new("RU", "Russia",                   "+7"),
            new("RW", "Rwanda",                   "+250"),
            new("BL", "Saint Barthelemy",         "+590"),
            new("SH", "Saint Helena",             "+290"),
            new("KN", "Saint Kitts and Nevis",    "+1869"),
            new("LC", "Saint Lucia",              "+1758"),
            new("MF", "Saint Martin",             "+590"),
            new("PM", "Saint Pierre and Miquelon","+508"),
            new("VC", "Saint Vincent and the Grenadines", "+1784"),
            new("WS", "Samoa",                    "+685"),
            new("SM", "San Marino",               "+378"),
            new("ST", "Sao Tome and Principe",    "+239"),
            new("SA", "Saudi Arabia",             "+966"),
            new("SN", "Senegal",                  "+221"),
            new("RS", "Serbia",                   "+381"),
            new("SC", "Seychelles",               "+248"),
            new("SL", "Sierra Leone",             "+232"),
            new("SG", "Singapore",                "+65"),
            new("SX", "Sint Maarten",             "+1721"),
            new("SK", "Slovakia",                 "+421"),
            new("SI", "Slovenia",                 "+386"),
            new("SB", "Solomon Islands",          "+677"),
            new("SO", "Somalia",                  "+252"),
            new("ZA", "South Africa",             "+27"),
            new("KR", "South Korea",              "+82"),
            new("SS", "South Sudan",              "+211"),
            new("ES", "Spain",                    "+34"),
            new("LK", "Sri Lanka",                "+94"),
            new("SD", "Sudan",                    "+249"),
            new("SR", "Suriname",                 "+597"),
            new("SJ", "Svalbard and Jan Mayen",   "+47"),
            new("SZ", "Swaziland",                "+268"),
            new("SE", "Sweden",                   "+46"),
            new("CH", "Switzerland",              "+41"),
            new("SY", "Syria",                    "+963"),
            new("TW", "Taiwan",                   "+886"),
            new("TJ", "Tajikistan",               "+992"),
            new("TZ", "Tanzania",                 "+255"),
            new("TH", "Thailand",                 "+66"),
            new("TG", "Togo",                     "+228"),
            new("TK", "Tokelau",                  "+690"),
            new("TO", "Tonga",                    "+676"),
            new("TT", "Trinidad and Tobago",      "+1868"),
            new("TN", "Tunisia",                  "+216"),
            new("TR", "Turkey",                   "+90"),
            new("TM", "Turkmenistan",             "+993"),
            new("TC", "Turks and Caicos Islands", "+1649"),
            new("TV", "Tuvalu",                   "+688"),
            new("VI", "U.S. Virgin Islands",      "+1340"),
            new("UG", "Uganda",                   "+256"),
            new("UA", "Ukraine",                  "+380"),
            new("AE", "United Arab Emirates",     "+971"),
            new("GB", "United Kingdom",           "+44"),
            new("US", "United States",            "+1"),
            new("UY", "Uruguay",                  "+598"),
            new("UZ", "Uzbekistan",               "+998"),
            new("VU", "Vanuatu",                  "+678"),
            new("VA", "Vatican",                  "+379"),
            new("VE", "Venezuela",                "+58"),
            new("VN", "Vietnam",                  "+84"),
            new("WF", "Wallis and Futuna",        "+681"),
            new("EH", "Western Sahara",           "+212"),
            new("YE", "Yemen",                    "+967"),
            new("ZM", "Zambia",                   "+260"),
            new("ZW", "Zimbabwe",                 "+263"),
        };
    }
}
