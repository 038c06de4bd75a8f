using System.Diagnostics;
using JalmeTia.Data;
using JalmeTia.Data.Sqlite;
using JalmeTia.Sync.Protocol;

namespace JalmeTia.Sync;

public sealed partial class NetworkSyncLink
{
    /// <summary>
    /// The shop-wide hold in front of this register's writes: the registers in the holds set are each
    /// asked to hold the records a write touches, and told what it recorded before the hold lets go.
    /// A register that holds them for another, or has what this one has not yet received, holds the
    /// write back; one that does not answer in time leaves the holds set until it does.
    /// </summary>
    private sealed class ShopHold(NetworkSyncLink link) : IWriteGuard
    {
        /// <summary>A link thread - a pull or a request being served - never asks for holds.</summary>
        public bool Guarding => !OnLinkThread && link.HoldSessions().Count > 0;

        public IWriteHold Hold(IReadOnlyList<string> keys)
        {
            var held = new Held(link, keys);
            if (OnLinkThread) return held;
            var started = Stopwatch.GetTimestamp();
            var poolRan = link.PoolProbe();
            var asked = link.HoldSessions()
                .Select(s => (Session: s, Reply: Task.Run(() => s.Peer!.Hold(HoldActions.Take, keys, held.Token))))
                .ToList();
            foreach (var (session, reply) in asked)
            {
                var register = session.Peer!.Register;
                if (!Answered(reply, link._options.HoldTimeout - Stopwatch.GetElapsedTime(started)))
                {
                    if (link.Excused(session, poolRan, Miss.Hold)) held.Behind(register, BehindWhy.TookTooLong);
                    else link.NotAnswering(session, Miss.Hold);
                    continue;
                }
                // A register that refused is no holder of this write.
                if (!reply.IsCompletedSuccessfully) continue;
                var answer = reply.Result;
                if (!answer.Granted)
                {
                    held.Behind(answer.HeldOn ?? register, BehindWhy.HeldLong);
                    continue;
                }
                held.Granted.Add(session);
                if (answer.Generation is { } generation && generation != link._db.Generation)
                    held.Behind(register, BehindWhy.Generation);
                else if (Lacks(answer, register) && !CaughtUp(session, answer, register))
                    held.Behind(register, BehindWhy.NotReceived);
            }
            return held;
        }

        /// <summary>What this register just recorded is pushed to the registers holding for it.</summary>
        public void Confirm(IReadOnlyList<LogEntry> own)
        {
            if (OnLinkThread) return;
            var station = link._db.Station;
            var mine = own.Where(e => e.Station == station).OrderBy(e => e.Seq).ToList();
            if (mine.Count == 0) return;
            var started = Stopwatch.GetTimestamp();
            var poolRan = link.PoolProbe();
            var pushes = link.HoldSessions()
                .Select(s => (Session: s, Push: Task.Run(() => { foreach (var part in mine.Chunk(MaxPush)) s.Peer!.Push(part); })))
                .ToList();
            foreach (var (session, push) in pushes)
                if (!Answered(push, link._options.HoldTimeout - Stopwatch.GetElapsedTime(started))
                    && !link.Excused(session, poolRan, Miss.Push))
                    link.NotAnswering(session, Miss.Push);
        }

        /// <summary>Whether the register that granted holds what this one has not received.</summary>
        private bool Lacks(HoldReply answer, int register)
        {
            var ours = link._db.HighWater();
            var station = link._db.Station;
            return answer.HighWaters is { } waters
                ? waters.Any(w => w.Key != station && w.Value > ours.GetValueOrDefault(w.Key))
                : answer.HighWater is { } mark && mark > ours.GetValueOrDefault(register);
        }

        /// <summary>Pulls from the register now, waiting a while for the pull to bring what it lacked.</summary>
        private bool CaughtUp(Session session, HoldReply answer, int register)
        {
            var next = session.PullsStarted + 1;
            session.RequestPull();
            return session.AwaitPull(next, CatchUpWait) == PullWait.Reached && !Lacks(answer, register);
        }

        /// <summary>Whether the task finished within the time, answered or refused.</summary>
        private static bool Answered(Task task, TimeSpan within)
        {
            try { return task.Wait(within > TimeSpan.Zero ? within : TimeSpan.Zero); }
            catch (AggregateException) { return true; }
        }
    }

    /// <summary>One write's hold on the registers that granted it; disposing it lets them go.</summary>
    private sealed class Held(NetworkSyncLink link, IReadOnlyList<string> keys) : IWriteHold
    {
        private readonly long _taken = Stopwatch.GetTimestamp();

        public string Token { get; } = Guid.NewGuid().ToString("N");

        public List<Session> Granted { get; } = [];

        /// <summary>Still inside the time the holders keep it.</summary>
        public bool Fresh => Stopwatch.GetElapsedTime(_taken) < HoldBook.Expiry;

        public int? BehindOn { get; private set; }

        public BehindWhy Why { get; private set; } = BehindWhy.NotReceived;

        /// <summary>The first register found to hold the write back says why.</summary>
        public void Behind(int register, BehindWhy why)
        {
            if (BehindOn is not null) return;
            BehindOn = register;
            Why = why;
        }

        public void Dispose()
        {
            var releases = Granted.Select(s => Task.Run(() => s.Peer!.Hold(HoldActions.Release, keys, Token))).ToArray();
            // A hold not let go in time lapses by itself on the register that keeps it.
            try { Task.WaitAll(releases, link._options.HoldTimeout); }
            catch (AggregateException) { }
        }
    }
}
