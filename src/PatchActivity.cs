/*
 * Finds a running UpdateTransaction.exe descended from a given setup process and reports its I/O
 * byte counts and how long they have stayed unchanged. Poll reuses an open handle while that
 * process runs, closes it once it has exited, and otherwise searches a fresh process snapshot for
 * a match. Observe keeps the previous sample and the elapsed time at which the counts last moved,
 * so Idle depends on callers passing elapsed values from one running clock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CalteLor.Csharp;

internal sealed class PatchActivity : IDisposable
{
    const uint SnapshotProcesses = 0x00000002, QueryLimitedInformation = 0x1000, Synchronize = 0x00100000, WaitTimeout = 0x102;
    IntPtr worker;
    PatchIoSample last;
    TimeSpan lastChange;
    bool sampled;

    internal PatchIoSample? Poll(int setupId, TimeSpan elapsed)
    {
        // A zero-timeout wait returns something other than WaitTimeout once the process has exited
        // or the wait fails, so the handle is closed and a new search follows.
        if (worker != IntPtr.Zero && WaitForSingleObject(worker, 0) != WaitTimeout) Dispose();
        if (worker == IntPtr.Zero) {
            uint id = FindWorker((uint)setupId);
            if (id == 0) return null;
            worker = OpenProcess(QueryLimitedInformation | Synchronize, false, id);
            // Resetting sampled makes the new worker's first sample restart the idle clock, even
            // if its counts equal the old worker's.
            sampled = false;
        }
        IoCounters counters;
        // OpenProcess can fail and leave worker zero; the next Poll then searches again.
        if (worker == IntPtr.Zero || !GetProcessIoCounters(worker, out counters)) return null;
        return Observe(counters.ReadTransfer, counters.WriteTransfer, elapsed);
    }

    internal PatchIoSample Observe(ulong read, ulong written, TimeSpan elapsed)
    {
        // Example: counts 10/5 at 3s and still 10/5 at 8s give Idle 5s; any change sets Idle back
        // to zero.
        if (!sampled || read != last.Read || written != last.Written) lastChange = elapsed;
        sampled = true;
        last = new PatchIoSample { Read = read, Written = written, Idle = elapsed - lastChange };
        return last;
    }

    static uint FindWorker(uint setupId)
    {
        IntPtr snapshot = CreateToolhelp32Snapshot(SnapshotProcesses, 0);
        // A value of -1 is the invalid handle value returned when the snapshot cannot be taken.
        if (snapshot == new IntPtr(-1)) return 0;
        try {
            var parents = new Dictionary<uint, uint>();
            var workers = new List<uint>();
            // Size must be set before Process32FirstW reads the struct.
            ProcessEntry entry = new ProcessEntry { Size = (uint)Marshal.SizeOf(typeof(ProcessEntry)) };
            if (!Process32FirstW(snapshot, ref entry)) return 0;
            do {
                parents[entry.Id] = entry.Parent;
                if (string.Equals(entry.Name, "UpdateTransaction.exe", StringComparison.OrdinalIgnoreCase)) workers.Add(entry.Id);
            } while (Process32NextW(snapshot, ref entry));
            foreach (uint worker in workers) {
                uint current = worker;
                // TryGetValue overwrites current with its parent, so the loop climbs at most 8
                // ancestors and stops at an unknown id or zero. A worker started by a child of
                // setup matches on the second step.
                for (int depth = 0; depth < 8 && parents.TryGetValue(current, out current) && current != 0; depth++)
                    if (current == setupId) return worker;
            }
            return 0;
        } finally { CloseHandle(snapshot); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ProcessEntry {
        internal uint Size, Usage, Id;
        internal UIntPtr DefaultHeap;
        internal uint Module, Threads, Parent;
        internal int Priority;
        internal uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] internal string Name;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct IoCounters {
        internal ulong ReadOperations, WriteOperations, OtherOperations;
        internal ulong ReadTransfer, WriteTransfer, OtherTransfer;
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateToolhelp32Snapshot")]
    static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);
    [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", ExactSpelling = true)]
    static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", EntryPoint = "Process32NextW", ExactSpelling = true)]
    static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", EntryPoint = "OpenProcess")]
    static extern IntPtr OpenProcess(uint access, bool inheritHandle, uint processId);
    [DllImport("kernel32.dll", EntryPoint = "GetProcessIoCounters")]
    static extern bool GetProcessIoCounters(IntPtr process, out IoCounters counters);
    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject")]
    static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    static extern bool CloseHandle(IntPtr handle);

    public void Dispose()
    {
        // Clearing worker makes repeated calls do nothing.
        if (worker == IntPtr.Zero) return;
        CloseHandle(worker);
        worker = IntPtr.Zero;
    }
}
