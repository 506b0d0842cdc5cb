/*
 * Paces a caller's retry loop: after each failure the caller calls NextAttempt, which sleeps for
 * the next entry of an interval table, repeating the last entry once the table runs out, and
 * returns false when the retry limit is reached or Break was called. A limit of -1 never expires.
 */
using System;
using System.Threading;

namespace DorviLia.Core.Library;

// ------------------------------------------------------------------------------------------------------------------
public class RetryAdapter
{
    private int CurrentRetryNum;
    private int RetryIntervalSequence;
    private bool Terminate;
    private readonly bool InfiniteRetry;
    private readonly int NumOfRetries = 10;
    /// <summary>
    /// Index 0 is used only by the totals and by GetCurrentIntervalMs before the first NextAttempt;
    /// NextAttempt advances before sleeping, so the first sleep with this table is 100 ms.
    /// </summary>
    private readonly int[] RetryIntervalMs = { 0, 100, 500, 1000, 1000, 1000, 2000, 3000, 3000, 5000, 5000, 10000, 10000, 30000 };
    
    // ------------------------------------------------------------------------------------------------------------------
    public RetryAdapter(int retries = -1, int[] retryintervalms = null)
    {
        if (retryintervalms != null)
        {
            // A supplied table replaces the default and needs at least one entry, since later code
            // indexes its last element.
            RetryIntervalMs = retryintervalms;
        }

        // Any other value, including 0, is a finite limit; 0 makes the first NextAttempt return
        // false.
        NumOfRetries = retries;
        if (NumOfRetries == -1)
        {
            InfiniteRetry = true;
        }
    }
    
    // ------------------------------------------------------------------------------------------------------------------
    public string MaxWaitTimeString()
    {
        if (InfiniteRetry)
        {
            return "Max wait time is Infinite";
        }

        int totalTimeMs    = 0;

        // Sums the first NumOfRetries table entries from index 0, clamping to the last entry, e.g.
        // 3 retries with the default table give 0+100+500 = 0.600 sec.
        for (int queryAttempts=0; queryAttempts<NumOfRetries; queryAttempts++)
        {
            int proposedInterval = 0;
            if (queryAttempts >= RetryIntervalMs.Length-1)
            {
                proposedInterval = RetryIntervalMs[RetryIntervalMs.Length-1];
            }
            else
            {
                proposedInterval = RetryIntervalMs[queryAttempts];
            }

            totalTimeMs += proposedInterval;
        }

        return $"Max wait time is {totalTimeMs/1000.0f:0.000} sec";
    }

    public bool IsExpired()
    {
        return (CurrentRetryNum >= NumOfRetries) && !InfiniteRetry;
    }

    public long TotalWaitingTime()
    {
        // Same sum as MaxWaitTimeString but in milliseconds, and -1 for infinite retries.
        if (NumOfRetries == -1)
            return -1;
        long totalMs = 0;
        int index = 0;
        for (int i = 0; i < NumOfRetries; i++)
        {
            totalMs += RetryIntervalMs[index];
            if (index < RetryIntervalMs.Length - 1)
                index++;
        }

        return totalMs;
    }

    // Returns true if the next attempt is good, false if we are past the limit
    // ------------------------------------------------------------------------------------------------------------------
    public bool NextAttempt()
    {
        // Counted before the expiry check, so with 3 retries the calls return true, true, false.
        CurrentRetryNum++;

        // Only a one-time console warning on the tenth attempt of an infinite sequence; it does
        // not stop the retries.
        if (CurrentRetryNum == 10 && InfiniteRetry)
        {
            // Dont know if this happens
            Console.WriteLine("Infinte retires, possible deadlock");
        }

        // Move to next retry interval if we didnt get to the limit
        if (RetryIntervalSequence != RetryIntervalMs.Length - 1)
        {
            RetryIntervalSequence++;
        }
        
        // Both checks come before the sleep, so an expired or broken sequence returns false
        // without waiting.
        if (IsExpired())
            return false;

        if (Terminate)
            return false;

        // Go to sleep after failure for a while
        Thread.Sleep(RetryIntervalMs[RetryIntervalSequence]);

        // Re-checked so a Break made during the sleep ends the sequence without another attempt.
        if (Terminate)
            return false;

        return true;

    }

    // ------------------------------------------------------------------------------------------------------------------
    public void Break()
    {
        // Force retry to terminate
        Terminate = true;
    }

    // ------------------------------------------------------------------------------------------------------------------
    public int GetCurrentRetry()
    {
        return CurrentRetryNum;
    }

    // ------------------------------------------------------------------------------------------------------------------
    public int GetMaxRetries()
    {
        return NumOfRetries;
    }

    // ------------------------------------------------------------------------------------------------------------------
    public int GetCurrentIntervalMs()
    {
        return RetryIntervalMs[RetryIntervalSequence];
    }

    // "Restarts" the retry sequence
    // ------------------------------------------------------------------------------------------------------------------
    public void Reset()
    {
        // Terminate is not cleared, so after Break the adapter keeps returning false even after
        // Reset.
        CurrentRetryNum = 0;
        RetryIntervalSequence = 0;
    }
}
