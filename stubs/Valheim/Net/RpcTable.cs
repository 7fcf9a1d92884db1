// Stand-in helper for the game's in-process remote calls: handlers by method name.
using System;
using System.Collections.Generic;

internal static class RpcTable
{
    public static bool Deliver(Dictionary<string, Delegate> functions, string method, object first, object[] parameters)
    {
        if (method == null || !functions.TryGetValue(method, out Delegate f)) return false;
        var args = new object[(parameters?.Length ?? 0) + 1];
        args[0] = first;
        parameters?.CopyTo(args, 1);
        f.DynamicInvoke(args);
        return true;
    }
}
