namespace BradeVan.Core
{
    /// <summary>Bir komutun tanımı.</summary>
    public sealed class CommandDef
    {
        /// <summary>Komutun adı.</summary>
        public string Name;

        /// <summary>Komutun diğer adları.</summary>
        public string[] Aliases;

        /// <summary>Komutun etki alanı.</summary>
        public Scope Scope;

        /// <summary>Miktar verilmezse kullanılan miktar.</summary>
        public int DefaultAmount;

        /// <summary>En küçük miktar.</summary>
        public int MinAmount;

        /// <summary>En büyük miktar.</summary>
        public int MaxAmount;

        /// <summary>Bekleme süresi (saniye).</summary>
        public double CooldownSeconds;

        /// <summary>Etiket biçimi; {0} miktardır.</summary>
        public string Label;

        /// <summary>Karşıt komutun adı.</summary>
        public string Opposite;

        /// <summary>Pozitif miktarı olduğu gibi, değilse varsayılanı döndürür.</summary>
        public int Clamp(int amount)
        {
            // Zero or negative gives DefaultAmount; a positive amount passes through unchanged,
            // e.g. 0 becomes the default and 250 stays 250.
            return amount > 0 ? amount : DefaultAmount;
        }

        /// <summary>Miktarı etikete yerleştirir.</summary>
        public string LabelFor(int amount)
        {
            // Label must be a valid format string; a null or malformed Label makes string.Format
            // throw.
            return string.Format(Label, amount);
        }
    }
}
