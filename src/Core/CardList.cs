using System.Collections.Generic;

namespace BradeVan.Core
{
    /// <summary>
    /// Ekranda gösterilecek kartların saf veri modeli.
    /// </summary>
    public sealed class CardList
    {
        /// <summary>Aynı anda gösterilen en fazla kart sayısı.</summary>
        public const int MaxCards = 5;

        /// <summary>
        /// Kart ekler; aynı kişi ve anahtarla gelen uyarısız bir kart varsa onu günceller ve sayısını artırır.
        /// Fazla kartlar en eskiden atılır.
        /// </summary>
        public void Add(string who, string what, bool warning, double now, double seconds, string key = null, int count = 1)
        {
            Expire(now);
            // Warnings never merge, and a null key never merges.
            if (key != null && !warning)
            {
                foreach (Card card in Items)
                {
                    if (!card.Warning && card.Key == key && card.Who == who)
                    {
                        card.What = what;
                        // A count below 1 adds 1.
                        card.Count += count < 1 ? 1 : count;
                        // A merged card gets a fresh timer but keeps its place, so it can still be
                        // dropped as the oldest.
                        card.Until = now + seconds;
                        return;
                    }
                }
            }
            Items.Add(new Card { Who = who, What = what, Key = key, Warning = warning, Count = count < 1 ? 1 : count, Until = now + seconds });
            // Index 0 is the oldest card, so the oldest extra cards are removed first.
            while (Items.Count > MaxCards)
            {
                Items.RemoveAt(0);
            }
        }

        /// <summary>Süresi dolmuş kartları siler.</summary>
        public void Expire(double now)
        {
            // A card stays while now equals Until and is removed only once now is past it.
            Items.RemoveAll(c => c.Until < now);
        }

        /// <summary>Kartlar, en eskisi başta.</summary>
        public readonly List<Card> Items = new List<Card>();

        /// <summary>Ekrandaki bir kart.</summary>
        public sealed class Card
        {
            /// <summary>Komutu gönderen izleyici.</summary>
            public string Who;

            /// <summary>Kartın metni.</summary>
            public string What;

            /// <summary>Birleştirme anahtarı.</summary>
            public string Key;

            /// <summary>Uyarı kartı mı.</summary>
            public bool Warning;

            /// <summary>Kartın kaybolacağı zaman.</summary>
            public double Until;

            /// <summary>Sayıyla birlikte gösterilen metin.</summary>
            public string Text
            {
                get
                {
                    return Count <= 1 ? What : What + " (x" + Count + ")";
                }
            }

            /// <summary>Birleşen komut sayısı.</summary>
            public int Count = 1;
        }
    }
}
