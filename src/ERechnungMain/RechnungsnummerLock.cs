/*
 * Serializes invoice-number assignment with a SQL Server application lock on the given connection.
 * The constructor waits up to 30 seconds for an exclusive, session-owned lock and throws if it is
 * not granted, and Dispose releases it. Because the lock belongs to the session, it must be
 * released on the same open connection.
 */
using BJ.DB;
using System;
using System.Data;

namespace ERechnungMain;

public sealed class RechnungsnummerLock : IDisposable
{
    private readonly IDbConnection connection;
    private bool released;

    public RechnungsnummerLock(IDbConnection connection)
    {
        this.connection = connection;
        int result = Convert.ToInt32(connection.ExecuteEx(
            @"DECLARE @Result int;
              EXEC @Result = sys.sp_getapplock
                  @Resource = 'ERechnung.Rechnungsnummer',
                  @LockMode = 'Exclusive',
                  @LockOwner = 'Session',
                  @LockTimeout = 30000;
              SELECT @Result"));
        if (result < 0)
        {
            throw new InvalidOperationException("Die Rechnungsnummernvergabe ist belegt. Bitte den Durchgang später erneut starten.");
        }
    }

    public void Dispose()
    {
        // The released flag makes a second Dispose call skip the release.
        if (released)
        {
            return;
        }

        connection.ExecuteEx(
            @"DECLARE @Result int;
              EXEC @Result = sys.sp_releaseapplock
                  @Resource = 'ERechnung.Rechnungsnummer',
                  @LockOwner = 'Session';
              SELECT @Result");
        released = true;
    }
}
