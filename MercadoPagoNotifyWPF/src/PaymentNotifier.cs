namespace MercadoPagoNotifyWPF
{
    /// <summary>
    /// Values of the "notification_mode" setting, as MainWindow.PlayPaymentAlert reads them.
    /// </summary>
    public static class PaymentNotifier
    {
        public const string ModeSoundOnly = "sound";
        public const string ModeTtsOnly = "amount";
        public const string ModeTtsAndSound = "both";
    }

    /// <summary>
    /// Values of the "channels_enabled" setting, a comma list.
    /// </summary>
    public static class PaymentChannels
    {
        public const string Transfer = "transfer";
        public const string Qr = "qr";
        public const string Card = "card";
        public const string Pvs = "pvs";
    }

    /// <summary>
    /// Field names of the Mercado Pago API answers.
    /// </summary>
    public static class PaymentFields
    {
        public const string NickName = "nickname";
    }
}
