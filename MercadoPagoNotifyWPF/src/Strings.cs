namespace MercadoPagoNotifyWPF
{
    /// <summary>
    /// Constants of the TTS: language codes, the registry voice tokens, engine labels and the
    /// phrases spoken around an amount.
    /// </summary>
    public static class Strings
    {
        public const string LanguageZhTw = "繁體中文";
        public const string CodeEs = "es";
        public const string VoiceCodeZhTw = "zh";
        public const string CodeEnUs = "en-US";
        public const string CodeEsEs = "es-ES";
        public const string CultureSep = "-";

        // OneCore voice tokens, which SAPI lists only partly and cannot speak.
        public const string TokensRoot = @"SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens";
        // The token's default value holds the voice title.
        public const string RegNameValueName = "";
        public const string RegLanguageValueName = "Language";
        public const string OneCoreTokenSeparator = @"\";
        public const string OneCoreVoiceNotFoundPrefix = "Voz OneCore no encontrada: ";

        public const string EngineSapi = "SAPI";
        public const string EngineOneCore = "OneCore";
        public const string EnglishMarker = "English";
        public const string SpanishMarker = "Spanish";

        public const string ProviderGeneric = "Pago";
        public const string ReceivingPaymentEsPrefix = ", recibiste ";
        public const string ReceivingPaymentZhTwPrefix = "，收到";
        public const string ReceivingPaymentZhTwSuffix = "。";
    }
}
