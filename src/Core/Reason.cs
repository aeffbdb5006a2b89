using System;
using System.Linq;

namespace BradeVan.Core
{
    // Why a wish or request did not run, from one fixed list on every screen.
    public static class Reason
    {
        /// <summary>
        /// These codes travel as reply reasons, so both sides must hold the same strings. Each fits
        /// the 32-character limit TryReadStandInDone enforces.
        /// </summary>
        public const string Off = "KAPALI";
        public const string NoMod = "MOD_YOK";
        public const string Version = "SURUM";
        public const string NotInRoom = "ODA_DISI";
        public const string Unknown = "BILINMEYEN";
        public const string LocalOnly = "YEREL_KOMUT";
        public const string TooFast = "SIKLIK";
        public const string NotReady = "HAZIR_DEGIL";
        // The command ran and found nothing to change.
        public const string Nothing = "YOK";
        public const string CommandOff = "KAPALI_KOMUT";
        // The host's level is too full to take more.
        public const string Full = "SAHNE_DOLU";
        // No other living teammate to take the command.
        public const string NoStandIn = "VEKIL_YOK";
        public const string Sent = "GONDERILDI";
        public const string Failed = "HATA";

        /// <summary>
        /// Maps a code to the Turkish text shown to the player. Any code without a case below, and
        /// null, gets the default line.
        /// </summary>
        public static string Turkish(string code)
        {
            switch (code)
            {
                case Off: return "Host izleyici komutlarını kapattı";
                case NoMod: return "Host'ta Peltelix modu yok";
                case Version: return "Host'taki Peltelix modu farklı sürüm";
                case NotInRoom: return "Odada değilsin";
                case CommandOff: return "Host bu komutu kapattı";
                case Unknown: return "Host bu komutu tanımıyor";
                case LocalOnly: return "Bu komut ağdan istenemez";
                case TooFast: return "Çok sık; biraz bekle";
                case NotReady: return "Seviye hazır değil";
                case Nothing: return "Yapılacak bir şey yok";
                case Full: return "Sahne dolu; biraz bekle";
                case NoStandIn: return "Yaşayan başka oyuncu yok";
                default: return "Host komutu uygulayamadı";
            }
        }
    }
}
