/*
 * Runs a database action on the transaction's connection when a transaction is given. Otherwise it
 * uses a new connection from the factory and disposes it afterwards. The sync and async overloads,
 * with or without a result, all follow this rule, so callers may pass a null transaction.
 */
using System.Data;

namespace DorviLia.Appliance.Core.Library.ExtensionMethods;

public static class IDbTransactionExtensions
{
    public static async Task<T> Execute<T>(this IDbTransaction transaction, IDbConnectionFactory dbConnectionFactory, Func<IDbConnection, Task<T>> action)
    {
        // The transaction's connection is not disposed here, because the transaction's owner keeps
        // it.
        if (transaction != null) return await action(transaction.Connection);
        var db = dbConnectionFactory.GetDbConnection();
        try
        {
            // Awaiting inside try keeps the connection open until the action's task has finished,
            // not just until the task is returned.
            return await action(db);
        }
        finally
        {
            db?.Dispose();
        }
    }

    public static async Task Execute(this IDbTransaction transaction, IDbConnectionFactory dbConnectionFactory, Func<IDbConnection, Task> action)
    {
        if (transaction != null)
        {
            await action(transaction.Connection);
        }
        else
        {
            IDbConnection dbConnection = dbConnectionFactory.GetDbConnection();
            try
            {
                await action(dbConnection);
            }
            finally
            {
                dbConnection?.Dispose();
            }
        }
    }

    public static T Execute<T>(this IDbTransaction transaction, IDbConnectionFactory dbConnectionFactory, Func<IDbConnection, T> action)
    {
        if (transaction != null) return action(transaction.Connection);
        using IDbConnection arg = dbConnectionFactory.GetDbConnection();
        return action(arg);
    }

    public static void Execute(this IDbTransaction transaction, IDbConnectionFactory dbConnectionFactory, Action<IDbConnection> action)
    {
        if (transaction != null)
        {
            action(transaction.Connection);
        }
        else
        {
            using IDbConnection arg = dbConnectionFactory.GetDbConnection();
            action(arg);
        }
    }
}
