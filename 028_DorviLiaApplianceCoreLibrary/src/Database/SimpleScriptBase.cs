/*
 * Serves as the base for single-SQL-string migration scripts. Subclasses supply Id, Name,
 * IsRepeatable and the Script text, while the base derives content hashes from that text and
 * executes it through Dapper on a connection the caller supplies.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Dapper;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log;

namespace DorviLia.Appliance.Core.Library.Database;

public abstract class SimpleScriptBase : IDbScript
{
    protected BootstrapPersistentData Bootstrap { get; }
    
    public SimpleScriptBase(BootstrapPersistentData bsd)
    {
        Bootstrap = bsd;
    }
    
    public abstract int Id { get; }
    public abstract string Name { get; }
    /// <summary>
    /// Unless overridden, this returns the default value of DatabasetypeEnum, since the property
    /// has no setter or initializer.
    /// </summary>
    public virtual DatabasetypeEnum Databasetype { get; }
    public abstract bool IsRepeatable { get; }
    /// <summary>
    /// Both hashes run GetHash over the current Script, so any edit to the SQL text, even in
    /// whitespace, gives a new value.
    /// </summary>
    public virtual string Hash
    {
        get
        {
            using (var sha2 = SHA384.Create())
            {
                return GetHash(sha2);
            }
        }
    }
    public string HashOld
    {
        get
        {
            using (SHA256 sha2 = SHA256.Create())
            {
                return GetHash(sha2);
            }
        }
    }

    private string GetHash(HashAlgorithm hashAlgorithm)
    {
        string script = Script;
        if (string.IsNullOrEmpty(script)) return "";
        // If the text has no '\r' but has '\n', every "\n" becomes "\r\n", so "A\nB" and "A\r\nB"
        // hash alike; text already containing '\r' is hashed unchanged. The output is uppercase
        // hex without dashes: 96 characters for SHA384 and 64 for SHA256. An empty or null script
        // gives "".
        if (script.Count(x => x == '\r') == 0)
            if (script.Count(x => x == '\n') > 0)
                script = script.Replace("\n", "\r\n");
        return BitConverter.ToString(hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(script)))
            .Replace("-", "");
    }

    protected abstract string Script { get; }

    /// <summary>
    /// Returns Dapper's affected-row count for the whole batch. On failure the script text is
    /// attached to the exception under "SQL-SCRIPT", and the original exception is rethrown with
    /// its stack intact.
    /// </summary>
    public virtual int? Run(IDbConnection db)
    {
        try
        {
            return db.Execute(Script);
        }
        catch (Exception e)
        {
            e.AddData_withUniqueKey("SQL-SCRIPT", Script);
            throw;
        }
    }
}
