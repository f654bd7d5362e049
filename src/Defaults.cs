namespace HuginWhispers
{
    /// <summary>
    /// The ravens' starter words: written as the phrase files on the first start, and used when a
    /// file has no lines left. Hugin is thought, Munin is memory.
    /// </summary>
    internal static class Defaults
    {
        internal static readonly string[] HuginTitles =
        {
            "Хугін приніс думку!",
            "Кра! Послухай мене.",
            "Думка з далеких країв",
        };

        internal static readonly string[] HuginTexts =
        {
            "Думка летить швидше за крило.",
            "Хтось подумав про тебе і послав мене.",
            "Кра! Я лише посланець, слова не мої.",
        };

        internal static readonly string[] MuninTitles =
        {
            "Мунін пам'ятає!",
            "Кра... не забудь.",
            "Звістка з минулого",
        };

        internal static readonly string[] MuninTexts =
        {
            "Пам'ять важча за думку, тому я прилітаю пізніше.",
            "Тебе не забули.",
            "Кра... Я запам'ятав це для тебе.",
        };

        internal static string[] Get(bool munin, bool title)
        {
            if (munin)
                return title ? MuninTitles : MuninTexts;
            return title ? HuginTitles : HuginTexts;
        }
    }
}
