/*
 * Spells a decimal amount as Romanian words in Lei and Bani. Prep_number splits the amount's text
 * into whole and fraction parts. It words the whole part through Con, and words the fraction
 * either from a fixed table or through Con and Creare_grupa. Con writes the digits of its
 * argument, lowest first, into the static cifre array, and Creare_grupa reads three-digit groups
 * back from that array, so Con must run before any Creare_grupa call. Amounts of ten million or
 * more get a fixed refusal message instead of words.
 */
using System;

namespace TelleRen
{
    public static class PriceConvertor
    {
        /// <summary>
        /// Transforma o valoare numerica intr-un sir de caractere
        /// </summary>
        /// <param name="number">Valoarea de convertit</param>
        /// <returns>Un string cu valoarea numerica scrisa</returns>
        private static int[] cifre;
        public static string Prep_number(decimal number)
        {
            if (number == 0)
                return "zero";
            else
                if (number < 10000000)
                {
                    // decimal.ToString uses the current culture's separator and keeps trailing
                    // zeros. Splitting on both '.' and ',' therefore finds the fraction either
                    // way, and 12.50m yields the fraction "50" while 12.5m yields "5".
                    string[] l = number.ToString().Split('.', ',');
                    string s = "";
                    int i = int.Parse(l[0]);
                    int d;
                    // A fraction too long for an int makes TryParse fail, and then only the whole
                    // part is worded.
                    if (l.Length > 1 && int.TryParse(l[1], out d))
                    {
                        // Only two fraction digits are bani: "050" from 12.050m gives 5 and "1234"
                        // gives 12.
                        int w = int.Parse(l[1].Length > 2 ? l[1].Substring(0, 2) : l[1]);

                        // Con allocates cifre and fills it from i; the default branch below reuses
                        // that same array.
                        s += Con(i);
                        s += " si ";

                        // A one-digit fraction gives 1 to 9, meaning tenths, so 12.5m reaches case
                        // 5 and gives "cincizeci Bani". Fractions "0" and "00" give 0, and
                        // two-digit fractions from 10 up fall to default.
                        switch (l[1].StartsWith("0") && w != 0 ? -1 : w)
                        {
                            // Con(5) yields " cinci  Lei "; trimming it and replacing the currency
                            // name gives "cinci  Bani".
                            case -1:
                                // A fraction with a leading zero, as "05" from 12.05m, is hundredths.
                                s += Con(w).Trim().Replace("Lei", "Bani");
                                break;
                            case 1:
                                s += "zece Bani";
                                break;
                            case 0:
                                s += "zero Bani";
                                break;
                            case 2:
                                s += "douazeci Bani";
                                break;
                            case 3:
                                s += "treizeci Bani";
                                break;
                            case 4:
                                s += "patruzeci Bani";
                                break;
                            case 5:
                                s += "cincizeci Bani";
                                break;
                            case 6:
                                s += "saizeci Bani";
                                break;
                            case 7:
                                s += "saptezeci Bani";
                                break;
                            case 8:
                                s += "optzeci Bani";
                                break;
                            case 9:
                                s += "nouazeci Bani";
                                break;
                            default:
                                // Only two fraction digits are read above, so w stays below 100
                                // and this never divides.
                                if (w > 100)
                                    w /= 10;
                                int j, z;
                                // Clears the low seven digits left by Con(i) before writing the
                                // fraction's digits, so 50 leaves 0, 5, 0 at the bottom of cifre.
                                for (int k = 0; k < 7; k++)
                                    cifre[k] = 0;
                                j = w;
                                z = 0;
                                while (j != 0)
                                {
                                    cifre[z] = j % 10;
                                    j = j / 10;
                                    z++;
                                }
                                // Words the two fraction digits: 50 gives "cincizeci", 25 gives
                                // "douazeci si cinci" and 15 gives "cincisprezece".
                                s = s + Creare_grupa(0, 2) + " Bani";
                                break;
                        }
                    }
                    else
                        s = Con(i);
                    return s;
                }
                else
                    return "Numar prea mare";
        }

        /// <summary>
        /// Words a whole number below ten million in three blocks (millions, thousands and units)
        /// and ends with " Lei ", even for 0. Words are joined with padded spaces, so the result
        /// carries doubled, leading and trailing spaces.
        /// </summary>
        private static string Con(int number)
        {
            string c = "";
            // A fresh array on every call discards digits left by any earlier conversion; its nine
            // slots cover the eight digits read below.
            cifre = new int[9];
            int j, i;
            for (int k = 0; k < 8; k++)
                cifre[k] = 0;
            j = number;
            i = 0;
            while (j != 0)
            {
                cifre[i] = j % 10;
                j = j / 10;
                i++;
            }
            // Only the millions digit can be nonzero here, because Prep_number stops at ten
            // million; 2,013,405 gives " doua milioane ".
            switch (cifre[7] * 10 + cifre[6])
            {
                case 1:
                    c = " un milion ";
                    break;
                case 2:
                    c = " doua milioane ";
                    break;
                case 3:
                    c = " trei milioane ";
                    break;
                case 4:
                    c = " patru milioane ";
                    break;
                case 5:
                    c = " cinci milioane ";
                    break;
                case 6:
                    c = " sase milioane ";
                    break;
                case 7:
                    c = " sapte milioane ";
                    break;
                case 8:
                    c = " opt milioane ";
                    break;
                case 9:
                    c = " noua milioane ";
                    break;
            }
            // Thousands from 1 to 9 use fixed words with the feminine forms "o mie" and "doua
            // mii". Larger groups go through Creare_grupa on digits 3 to 5: for 2,013,405 the
            // group is 13, which gives " treisprezece mii ".
            switch ((cifre[5] * 10 + cifre[4]) * 10 + cifre[3])
            {
                case 1:
                    c = c + " o mie ";
                    break;
                case 2:
                    c = c + " doua mii ";
                    break;
                case 3:
                    c = c + " trei mii ";
                    break;
                case 4:
                    c = c + " patru mii ";
                    break;
                case 5:
                    c = c + " cinci mii ";
                    break;
                case 6:
                    c = c + " sase mii ";
                    break;
                case 7:
                    c = c + " sapte mii ";
                    break;
                case 8:
                    c = c + " opt mii ";
                    break;
                case 9:
                    c = c + " noua mii ";
                    break;
                default:
                    if ((cifre[5] * 10 + cifre[4]) * 10 + cifre[3] > 0)
                    {
                        // Endings from 20 up, and 00, take "de": 25,000 gives "douazeci si cinci de
                        // mii" and 100,000 "o suta de mii", while 12,000 gives "doisprezece mii".
                        if (cifre[4] * 10 + cifre[3] >= 20 || cifre[4] * 10 + cifre[3] == 0)
                        {
                            c = c + Creare_grupa(3, 5) + " de mii ";
                        }
                        else
                        {
                            c = c + Creare_grupa(3, 5) + " mii ";
                        }
                    }
                    break;
            }
            // Units from 1 to 9 get their word here, and Creare_grupa below adds nothing for them
            // because their tens and hundreds digits are zero. Groups from 10 up are worded only
            // by Creare_grupa, so 405 gives "patru sute cinci".
            switch ((cifre[2] * 10 + cifre[1]) * 10 + cifre[0])
            {
                case 1:
                    c = c + " unu ";
                    break;
                case 2:
                    c = c + " doi ";
                    break;
                case 3:
                    c = c + " trei ";
                    break;
                case 4:
                    c = c + " patru ";
                    break;
                case 5:
                    c = c + " cinci ";
                    break;
                case 6:
                    c = c + " sase ";
                    break;
                case 7:
                    c = c + " sapte ";
                    break;
                case 8:
                    c = c + " opt ";
                    break;
                case 9:
                    c = c + " noua ";
                    break;
            }
            c = c + Creare_grupa(0, 2) + " Lei ";
            return c;
        }

        /// <summary>
        /// Words the digits of cifre at end (hundreds), end - 1 (tens) and end - 2 (units),
        /// returning an empty string when all three are zero. Hundreds take "o suta" or a feminine
        /// count with "sute", such as "doua sute". Tens 10 to 19 come from e; from 20 up they come
        /// from l, joined to the unit by " si ".
        /// </summary>
        private static string Creare_grupa(int start, int end)
        {
            string[] c = { "o", "doua", "trei", "patru", "cinci", "sase", "sapte", "opt", "noua" };
            string[] e = { "zece", "unsprezece", "doisprezece", "treisprezece", "paisprezece", "cincisprezece", "saisprezece", "saptesprezece", "optusprezece", "nouasprezece" };
            string[] l = { "douazeci", "treizeci", "patruzeci", "cincizeci", "saizeci", "saptezeci", "optzeci", "nouazeci" };
            string[] s = { "unu", "doi", "trei", "patru", "cinci", "sase", "sapte", "opt", "noua" };
            string x = "";
            if (cifre[end] != 0)
            {
                x = c[cifre[end] - 1];
                if (cifre[end] == 1)
                    x = x + " suta ";
                else
                    x = x + " sute ";
            }
            end--;
            if (cifre[end] != 0)
            {
                // Tens and units together index e from ten, so 13 gives e[3], "treisprezece".
                if (cifre[end] * 10 + cifre[end - 1] > 9 && cifre[end] * 10 + cifre[end - 1] < 20)
                {
                    x = x + e[cifre[end] * 10 + cifre[end - 1] - 10];
                }
                else
                {
                    // l starts at twenty, so a tens digit of 4 gives l[2], "patruzeci".
                    x = x + l[cifre[end] - 2];
                    if (cifre[end - 1] != 0)
                        x += " si ";
                    if (cifre[end - 1] != 0)
                    {
                        x = x + s[cifre[end - 1] - 1];
                    }
                }
            }
            // With hundreds but no tens the units follow the hundreds directly: 105 gives "o suta
            // cinci". Units alone are worded by the callers.
            else if (cifre[end + 1] != 0 && cifre[end - 1] != 0)
                x = x + s[cifre[end - 1] - 1];
            return x;
        }
    }
}
