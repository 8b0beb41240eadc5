/*
 * Maps the stored pet_character value to a Spanish display name. The switch compares exactly, so
 * any unknown string, and None as well, falls to the "Sin personaje" label.
 */
namespace MercadoPagoNotifyWPF
{
    /// <summary>
    /// Values of the "pet_character" setting. The first ones are the pet ids that MainWindow
    /// knows; None hides the pet.
    /// </summary>
    public static class PetCharacters
    {
        public const string None = "none";
        /// <summary>
        /// Duck's value is the same string as PetWindow.QuantityBabyName.
        /// </summary>
        public const string Duck = "Quantity";
        /// <summary>
        /// Several values contain spaces or commas. Each is a whole setting value, not a list, and
        /// must match exactly.
        /// </summary>
        public const string Lobster = "Purse, Wallet, Coin";
        public const string BroScottish = "Balance Timer";
        public const string WhiteDog = "Sparkling Currency";
        public const string Husky = "husky";
        public const string Oculita = "oculita";

        public static string DisplayName(string character)
        {
            switch (character)
            {
                case Duck: return "Pato";
                case Lobster: return "Langosta";
                case BroScottish: return "Escocés";
                case WhiteDog: return "Perro blanco";
                case Husky: return "Husky";
                case Oculita: return "Oculita";
                default: return "Sin personaje";
            }
        }
    }

    public static class PetSkins
    {
        public const string Original = "original";
    }
}
