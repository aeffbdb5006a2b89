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

        /// <summary>Pozitif miktarı en küçük ile en büyük arasına alır, değilse varsayılanı döndürür.</summary>
        public int Clamp(int amount)
        {
            // Zero or negative gives DefaultAmount; a positive amount is kept within MinAmount and
            // MaxAmount, e.g. 0 becomes the default and 250 with a MaxAmount of 20 becomes 20.
            return amount > 0 ? System.Math.Max(MinAmount, System.Math.Min(amount, MaxAmount)) : DefaultAmount;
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
