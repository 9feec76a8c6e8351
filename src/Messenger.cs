/*
 * Holds a static table from message names to delegates; Cleanup removes every entry at once.
 */
using System;
using System.Collections.Generic;

public static class Messenger
{
    private static readonly Dictionary<string, Delegate> eventTable = new Dictionary<string, Delegate>();

    /// <summary>
    /// Empties the message table.
    /// </summary>
    public static void Cleanup()
    {
        eventTable.Clear();
    }
}
