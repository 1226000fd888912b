/*
 * Turns print queue and print job status flags into a single sentence for the operator, or null
 * when nothing recognised is reported. Each method tests flags in a fixed order and returns at the
 * first match, so when several flags are set, the earlier check wins.
 */
using System.Printing;

namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>
/// The right words for the trouble a print queue is reporting.
/// </summary>
public static class QueueTrouble
{
    /// <summary>What a printer says is wrong with it, or <c>null</c> when it says nothing.</summary>
    public static string? Of(PrintQueueStatus status, bool isPaused, bool hasPaperProblem)
    {
        // For example, a status of Offline together with PaperOut gives the offline message,
        // because that check comes first.
        if (status.HasFlag(PrintQueueStatus.Offline)) return "The printer is offline.";
        if (status.HasFlag(PrintQueueStatus.Error)) return "The printer is reporting an error.";
        if (status.HasFlag(PrintQueueStatus.PaperOut)) return "The printer is out of paper.";
        if (status.HasFlag(PrintQueueStatus.PaperJam)) return "There is a paper jam.";
        if (status.HasFlag(PrintQueueStatus.DoorOpen)) return "The printer's cover is open.";
        if (status.HasFlag(PrintQueueStatus.NoToner)) return "The printer is out of toner.";
        if (status.HasFlag(PrintQueueStatus.OutOfMemory)) return "The printer has run out of memory for this job.";
        if (status.HasFlag(PrintQueueStatus.UserIntervention)) return "The printer needs attention at the machine.";
        // The separately read paused property counts even when the status flags do not carry
        // Paused.
        if (status.HasFlag(PrintQueueStatus.Paused) || isPaused) return "Printing is paused on this printer.";
        // The general paper flag is checked only after every status flag, so a named cause such as
        // PaperOut or PaperJam takes precedence over this message.
        if (hasPaperProblem) return "The printer has a problem with the paper.";

        // Null means no recognised trouble, and ReportPrinter then keeps polling.
        return null;
    }

    /// <summary>What a printer says is wrong with one job, or <c>null</c> when it says nothing.</summary>
    public static string? Of(PrintJobStatus status)
    {
        // A job error is checked before the waiting states, so a rejected job is never reported as
        // merely waiting.
        if (status.HasFlag(PrintJobStatus.Error)) return "The printer rejected the job.";
        if (status.HasFlag(PrintJobStatus.Offline)) return "The printer is offline, so the job is waiting.";
        if (status.HasFlag(PrintJobStatus.PaperOut)) return "The printer is out of paper, so the job is waiting.";
        if (status.HasFlag(PrintJobStatus.Blocked)) return "The job is blocked at the printer.";
        if (status.HasFlag(PrintJobStatus.UserIntervention)) return "The printer needs attention at the machine.";
        if (status.HasFlag(PrintJobStatus.Paused)) return "The job is paused in the queue.";
        // Deleted and Deleting share one message, because either way the job will not print.
        if (status.HasFlag(PrintJobStatus.Deleted) || status.HasFlag(PrintJobStatus.Deleting))
            return "The job was removed from the queue before it printed.";

        return null;
    }
}
