using System;
using System.Collections.Generic;

namespace BradeVan.Core
{
    /// <summary>Birlikte gelen aynı komutların toplu hâli.</summary>
    public sealed class Batch
    {
        /// <summary>Komut tanımı.</summary>
        public CommandDef Def;

        /// <summary>Komutun yönlendirileceği yol.</summary>
        public Route Route;

        /// <summary>Birleşen komut sayısı.</summary>
        public int Count;

        /// <summary>Konsola gidecek miktar.</summary>
        public int Amount;

        /// <summary>Son verilen süre (saniye).</summary>
        public int Second;

        /// <summary>Son hediye bilgisi.</summary>
        public string Gift;

        /// <summary>Miktarların toplamı.</summary>
        private long sum;

        /// <summary>Tek komuttan bir yığın kurar.</summary>
        public static Batch Of(Command cmd, Route route)
        {
            // Def is set before Add because Add reads Def to choose the burst rule.
            Batch b = new Batch { Def = cmd.Def, Route = route };
            b.Add(cmd);
            return b;
        }

        /// <summary>Bir komutu yığına ekler; toplanan türde miktar toplanır ve sınırlanır.</summary>
        public void Add(Command cmd)
        {
            Count++;
            // Every amount is kept so Merge can replay the commands one by one.
            Parts.Add(cmd.Amount);
            if (cmd.Second > 0)
            {
                Second = cmd.Second;
            }

            if (cmd.Gift != null)
            {
                Gift = cmd.Gift;
            }

            // Each viewer is listed once, in order of first arrival.
            if (!viewers.Contains(cmd.Viewer))
            {
                viewers.Add(cmd.Viewer);
            }

            // The running sum is a long, so many large amounts do not overflow int.
            sum += cmd.Amount;
            // The first command sets Amount. After that Amount changes only for Sum batches.
            // Example: 5 then 7 with a cap of 10 gives a sum of 12 and an Amount of 10.
            if (Count == 1)
            {
                Amount = cmd.Amount;
            }
            else if (Catalog.BurstOf(Def) == Burst.Sum)
            {
                Amount = (int)Math.Min(sum, Catalog.SumCap(Def));
            }
        }

        /// <summary>
        /// Gelen yığının parçalarını bekleyen yığına ekler.
        /// </summary>
        public static Batch Merge(Batch waiting, Batch arriving)
        {
            // Every arriving part is credited to the arriving batch's first viewer; its other
            // viewers are listed after.
            string who = arriving.viewers.Count == 0 ? "İzleyici" : arriving.viewers[0];
            foreach (int part in arriving.Parts)
            {
                // Replaying through Add applies the same count, sum and cap rules as commands sent
                // one at a time.
                waiting.Add(new Command { Def = arriving.Def, Amount = part, Viewer = who });
            }

            foreach (string viewer in arriving.viewers)
            {
                if (!waiting.viewers.Contains(viewer))
                {
                    waiting.viewers.Add(viewer);
                }
            }

            // The replayed commands carry no Second or Gift, so those are copied separately.
            if (arriving.Second > 0)
            {
                waiting.Second = arriving.Second;
            }

            if (arriving.Gift != null)
            {
                waiting.Gift = arriving.Gift;
            }

            return waiting;
        }

        /// <summary>Etikette gösterilecek izleyici adı.</summary>
        public string Viewer
        {
            get
            {
                if (viewers.Count > 1)
                {
                    // Three viewers show as the first name followed by " +2".
                    return viewers[0] + " +" + (viewers.Count - 1);
                }
                return viewers.Count == 0 ? "İzleyici" : viewers[0];
            }
        }

        /// <summary>Birden fazla komut varsa sayıyı etikete ekler.</summary>
        public string Label(string text)
        {
            return Count <= 1 ? text : text + " (x" + Count + ")";
        }

        /// <summary>Eklenen her komutun miktarı.</summary>
        public readonly List<int> Parts = new List<int>();

        private readonly List<string> viewers = new List<string>();
    }
}
