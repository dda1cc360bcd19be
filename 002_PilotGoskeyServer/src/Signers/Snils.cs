namespace PilotGoskeyServer;

/// <summary>СНИЛС: проверка контрольного числа, приведение к виду «000-000-000 00» и маска.</summary>
public static class Snils
{
    /// <summary>Текст ошибки или null, если СНИЛС верен.</summary>
    public static string? Validate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Any(c => !char.IsAsciiDigit(c) && c is not (' ' or '-')))
            return "СНИЛС состоит из 11 цифр, например 112-233-445 95";
        var digits = Digits(value);
        if (digits.Length != 11)
            return "СНИЛС состоит из 11 цифр, например 112-233-445 95";
        // Контрольное число: сумма цифр номера, умноженных на 9…1, по модулю 101; 100 и 101 дают 00.
        var sum = 0;
        for (var i = 0; i < 9; i++)
            sum += (digits[i] - '0') * (9 - i);
        var check = sum % 101 % 100;
        return check == int.Parse(digits[9..]) ? null : "Неверное контрольное число СНИЛС";
    }

    public static bool IsValid(string? value) => Validate(value) is null;

    /// <summary>Вид «000-000-000 00»; строку не из 11 цифр возвращает без пробелов по краям.</summary>
    public static string Normalize(string value)
    {
        var digits = Digits(value);
        return digits.Length == 11 ? $"{digits[..3]}-{digits[3..6]}-{digits[6..9]} {digits[9..]}" : value.Trim();
    }

    /// <summary>Только последние цифры: «***-***-445 95»; null остаётся null.</summary>
    public static string? Mask(string? value)
    {
        if (value is null)
            return null;
        var normalized = Normalize(value);
        return normalized.Length < 6 ? "***" : "***-***-" + normalized[^6..];
    }

    private static string Digits(string value) => new(value.Where(char.IsDigit).ToArray());
}
