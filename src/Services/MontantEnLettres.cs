/*
 * Writes a decimal amount out in French words as dinars and centimes. Convertir splits the value
 * into whole dinars and rounded centimes, and ConvertirEntier spells each part by taking off
 * milliards, millions, thousands and hundreds, then the last two digits. Below one hundred the two
 * tables are combined, with the 70s and 90s built from the previous tens word plus a teen.
 */
namespace FacturationDZ.Services;

/// <summary>
/// Convertit un montant en toutes lettres (français).
/// </summary>
public static class MontantEnLettres
{
    private static readonly string[] Unites =
    {
        "", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf",
        "dix", "onze", "douze", "treize", "quatorze", "quinze", "seize",
        "dix-sept", "dix-huit", "dix-neuf"
    };

    private static readonly string[] Dizaines =
    {
        "", "", "vingt", "trente", "quarante", "cinquante", "soixante",
        "soixante-dix", "quatre-vingt", "quatre-vingt-dix"
    };

    public static string Convertir(decimal montant)
    {
        if (montant == 0) return "zéro dinar";

        long dinars = (long)Math.Truncate(montant);
        // E.g. 1250.75 gives 1250 dinars and 75 centimes; Math.Round rounds a midpoint to even, so
        // 12.345 gives 34.5, then 34.
        int centimes = (int)Math.Round((montant - dinars) * 100m);

        var sb = new System.Text.StringBuilder();
        sb.Append(ConvertirEntier(dinars));
        // Only amounts above one dinar take the plural, so 0.50 gives "zéro dinar et cinquante
        // centimes".
        sb.Append(dinars > 1 ? " dinars" : " dinar");

        if (centimes > 0)
        {
            sb.Append(" et ");
            sb.Append(ConvertirEntier(centimes));
            sb.Append(centimes > 1 ? " centimes" : " centime");
        }

        var result = sb.ToString().Trim();
        // Upper-cases only the first letter.
        return char.ToUpper(result[0]) + result[1..];
    }

    private static string ConvertirEntier(long n)
    {
        if (n == 0) return "zéro";
        if (n < 0) return "moins " + ConvertirEntier(-n);

        var sb = new System.Text.StringBuilder();

        if (n >= 1_000_000_000)
        {
            long q = n / 1_000_000_000;
            sb.Append(ConvertirEntier(q) + (q > 1 ? " milliards " : " milliard "));
            n %= 1_000_000_000;
        }
        if (n >= 1_000_000)
        {
            long q = n / 1_000_000;
            sb.Append(ConvertirEntier(q) + (q > 1 ? " millions " : " million "));
            n %= 1_000_000;
        }
        if (n >= 1000)
        {
            long q = n / 1000;
            // 1000 to 1999 start with "mille" alone, never "un mille", e.g. 1002 → "mille deux".
            if (q == 1) sb.Append("mille ");
            else sb.Append(ConvertirEntier(q) + " mille ");
            n %= 1000;
        }
        if (n >= 100)
        {
            long q = n / 100;
            // 100 to 199 start with "cent"; other hundreds read "deux cent", "trois cent", and so
            // on.
            if (q == 1) sb.Append("cent ");
            else sb.Append(Unites[q] + " cent ");
            n %= 100;
        }
        if (n > 0)
        {
            if (n < 20)
            {
                sb.Append(Unites[n]);
            }
            else
            {
                int dizaine = (int)(n / 10);
                int unite = (int)(n % 10);
                // 71 → "soixante" + "-et-" + "onze"; 93 → "quatre-vingt" + "-" + "treize", using
                // the tens word one step below.
                if (dizaine == 7 || dizaine == 9)
                {
                    sb.Append(Dizaines[dizaine - 1]);
                    sb.Append(unite == 1 && dizaine == 7 ? "-et-" : "-");
                    sb.Append(Unites[10 + unite]);
                }
                else
                {
                    sb.Append(Dizaines[dizaine]);
                    if (unite > 0)
                    {
                        // "et" joins a unit of one except after eighty: 21 → "vingt-et-un", 81 →
                        // "quatre-vingt-un"; exactly 80 gets "quatre-vingts".
                        sb.Append(unite == 1 && dizaine != 8 ? "-et-" : "-");
                        sb.Append(Unites[unite]);
                    }
                    else if (dizaine == 8) sb.Append("s");
                }
            }
        }

        // Removes the trailing space left after a scale word, e.g. 2000 → "deux mille " → "deux
        // mille".
        return sb.ToString().TrimEnd(' ', '-');
    }
}
