/*
 * Wraps a named mutex as a disposable lease. Thread-static depth counters make install leases
 * re-entrant: only the outermost Enter on a thread waits on the machine-wide mutex. Nested leases
 * hold no mutex and only lower the depth on Dispose.
 */
using System;
using System.Threading;

namespace PrinterSetup
{
    // A held named mutex. TryEnter: one running program per name. EnterInstall / EnterScannerInstall:
    // one installation at a time on the whole machine; the same thread may enter again inside.
    internal sealed class SetupLease : IDisposable
    {
        [ThreadStatic] static int _install, _scanner;
        readonly Mutex _mutex;
        readonly int _kind;

        SetupLease(Mutex mutex, int kind)
        {
            _mutex = mutex;
            _kind = kind;
        }

        public static SetupLease TryEnter(string name)
        {
            bool created;
            // created is true only when this call made the mutex, and in that case this call owns
            // it; otherwise null is returned.
            Mutex mutex = new Mutex(true, name, out created);
            if (created) return new SetupLease(mutex, 0);
            mutex.Dispose();
            return null;
        }

        public static IDisposable EnterInstall() { return Enter(1); }
        public static IDisposable EnterScannerInstall() { return Enter(2); }

        static SetupLease Enter(int kind)
        {
            if (Depth(kind, 1) > 1) return new SetupLease(null, kind);
            Mutex mutex = null;
            try { mutex = new Mutex(false, kind == 1 ? @"Global\PNRSetup.Install" : @"Global\PNRSetup.ScannerInstall"); mutex.WaitOne(); }
            catch (AbandonedMutexException) { }
            catch { Depth(kind, -1); if (mutex != null) mutex.Dispose(); throw; }
            return new SetupLease(mutex, kind);
        }

        static int Depth(int kind, int change)
        {
            return kind == 1 ? _install += change : _scanner += change;
        }

        public void Dispose()
        {
            if (_kind != 0) Depth(_kind, -1);
            if (_mutex == null) return;
            // ApplicationException means this thread does not own the mutex; it is ignored so the
            // handle still gets closed.
            try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
            _mutex.Dispose();
        }
    }
}
