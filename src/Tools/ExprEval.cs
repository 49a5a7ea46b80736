/*
 * Evaluates integer expressions by recursive descent over one string, passing a single position
 * index by ref through every level. Each binary level parses its operands by calling the next
 * tighter level, loops while its operator follows, and folds the results left to right. Peek and
 * Match skip whitespace and consume an operator only when it is present. Eval then requires the
 * position to reach the end of the string.
 */
namespace ZaldeDor.Tools;

// Pocket calculator: integer arithmetic in any base (decimal, 0x hex, 0b
// binary, 0o octal) with + - * / % << >> & | ^ ~ and parentheses.
// Pure math, no system calls.
//
// Grammar (recursive descent, standard precedence, low to high):
//   or    := xor ('|' xor)*
//   xor   := and ('^' and)*
//   and   := shift ('&' shift)*
//   shift := add (('<<' | '>>') add)*
//   add   := mul (('+' | '-') mul)*
//   mul   := unary (('*' | '/' | '%') unary)*
//   unary := '~' unary | '-' unary | '+' unary | primary
//   primary := '(' or ')' | number
internal static class ExprEval
{
    // Permissive: anything that fails to parse, divides by zero, or leaves
    // trailing junk ⇒ false.
    public static bool TryEval(string s, out long result)
    {
        try { result = Eval(s); return true; }
        catch { result = 0; return false; }
    }

    public static long Eval(string s)
    {
        int p = 0;
        // Example: "1 + 2 << 3" is (1 + 2) << 3 = 24, because shift binds looser than addition; "6
        // & 3 | 8" is 2 | 8 = 10.
        long r = ParseOr(s, ref p);
        SkipWs(s, ref p);
        // Catches anything the grammar never consumes, such as a single "<" or an unmatched ")".
        if (p != s.Length) throw new FormatException($"Unexpected '{s[p]}'");
        return r;
    }

    private static long ParseOr(string s, ref int p)
    {
        long v = ParseXor(s, ref p);
        while (Peek(s, ref p, '|')) v |= ParseXor(s, ref p);
        return v;
    }

    private static long ParseXor(string s, ref int p)
    {
        long v = ParseAnd(s, ref p);
        while (Peek(s, ref p, '^')) v ^= ParseAnd(s, ref p);
        return v;
    }

    private static long ParseAnd(string s, ref int p)
    {
        long v = ParseShift(s, ref p);
        while (Peek(s, ref p, '&')) v &= ParseShift(s, ref p);
        return v;
    }

    private static long ParseShift(string s, ref int p)
    {
        long v = ParseAdd(s, ref p);
        while (true)
        {
            SkipWs(s, ref p);
            // C# uses only the low six bits of a long's shift count, so "1 << 64" gives 1.
            if (Match(s, ref p, "<<")) v <<= (int)ParseAdd(s, ref p);
            else if (Match(s, ref p, ">>")) v >>= (int)ParseAdd(s, ref p);
            else break;
        }
        return v;
    }

    private static long ParseAdd(string s, ref int p)
    {
        long v = ParseMul(s, ref p);
        while (true)
        {
            SkipWs(s, ref p);
            // "3 - -2" works because the right operand goes through ParseUnary, giving 3 - (-2) =
            // 5.
            if (Peek(s, ref p, '+')) v += ParseMul(s, ref p);
            else if (Peek(s, ref p, '-')) v -= ParseMul(s, ref p);
            else break;
        }
        return v;
    }

    private static long ParseMul(string s, ref int p)
    {
        long v = ParseUnary(s, ref p);
        while (true)
        {
            SkipWs(s, ref p);
            if (Peek(s, ref p, '*')) v *= ParseUnary(s, ref p);
            else if (Peek(s, ref p, '/'))
            {
                long d = ParseUnary(s, ref p);
                // Division truncates toward zero: -7 / 2 is -3 and -7 % 2 is -1. A zero divisor
                // throws.
                v = d == 0 ? throw new DivideByZeroException("Divide by zero") : v / d;
            }
            else if (Peek(s, ref p, '%'))
            {
                long d = ParseUnary(s, ref p);
                v = d == 0 ? throw new DivideByZeroException("Divide by zero") : v % d;
            }
            else break;
        }
        return v;
    }

    private static long ParseUnary(string s, ref int p)
    {
        SkipWs(s, ref p);
        // Unary operators bind tighter than any binary one and nest right to left, so "-2 * 3" is
        // (-2) * 3 and "~-1" is 0.
        if (Peek(s, ref p, '~')) return ~ParseUnary(s, ref p);
        if (Peek(s, ref p, '-')) return -ParseUnary(s, ref p);
        if (Peek(s, ref p, '+')) return ParseUnary(s, ref p);
        return ParsePrimary(s, ref p);
    }

    private static long ParsePrimary(string s, ref int p)
    {
        SkipWs(s, ref p);
        if (Peek(s, ref p, '('))
        {
            long v = ParseOr(s, ref p);
            SkipWs(s, ref p);
            // Only a closing parenthesis is accepted after the inner expression; "(1 + 2" throws
            // here.
            if (!Peek(s, ref p, ')')) throw new FormatException("Missing ')'");
            return v;
        }
        return ParseNumber(s, ref p);
    }

    private static long ParseNumber(string s, ref int p)
    {
        SkipWs(s, ref p);
        int start = p;
        // Input that ends after an operator, as in "1 +", reaches this check and throws.
        if (p >= s.Length) throw new FormatException("Expected a number");

        // 0x / 0X hex, 0b / 0B binary, 0o / 0O octal; otherwise plain decimal
        // digits. long.Parse won't do these bases.
        if (s[p] == '0' && p + 1 < s.Length && (s[p + 1] is 'x' or 'X'))
        {
            p += 2;
            int hs = p;
            while (p < s.Length && Uri.IsHexDigit(s[p])) p++;
            // Hex digits are read greedily. Convert treats a full 16-digit value as two's
            // complement, so 0xFFFFFFFFFFFFFFFF is -1.
            return Convert.ToInt64(s[hs..p], 16);
        }
        if (s[p] == '0' && p + 1 < s.Length && (s[p + 1] is 'b' or 'B'))
        {
            p += 2;
            int bs = p;
            while (p < s.Length && (s[p] == '0' || s[p] == '1')) p++;
            return Convert.ToInt64(s[bs..p], 2);
        }
        if (s[p] == '0' && p + 1 < s.Length && (s[p + 1] is 'o' or 'O'))
        {
            p += 2;
            int os = p;
            while (p < s.Length && s[p] is >= '0' and <= '7') p++;
            return Convert.ToInt64(s[os..p], 8);
        }
        while (p < s.Length && char.IsDigit(s[p])) p++;
        // Reached when the next character is neither a digit nor something the grammar knows, such
        // as a letter.
        if (p == start) throw new FormatException($"Unexpected '{s[p]}'");
        // Reads decimal only; a value beyond long's range makes long.Parse throw, so TryEval
        // returns false.
        return long.Parse(s[start..p]);
    }

    private static void SkipWs(string s, ref int p)
    {
        while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
    }

    private static bool Peek(string s, ref int p, char c)
    {
        SkipWs(s, ref p);
        // Consumes a character only on a match, so callers can test several operators in turn.
        if (p < s.Length && s[p] == c) { p++; return true; }
        return false;
    }

    private static bool Match(string s, ref int p, string op)
    {
        SkipWs(s, ref p);
        // Compares both characters at once, so a lone "<" or ">" never matches.
        if (p + op.Length <= s.Length && string.CompareOrdinal(s, p, op, 0, op.Length) == 0)
        {
            p += op.Length;
            return true;
        }
        return false;
    }
}
