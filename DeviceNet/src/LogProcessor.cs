/*
 * Writes timestamped debug lines to the Unity console, tagged with the sender and the calling
 * method's signature. Output appears only when the private debugging flag is on or the caller
 * passes overrideDebug as true.
 */
using System;
using System.Diagnostics;
using UnityEngine;

public static class LogProcessor
{
    public static void Initialize()
    {
        // Turns off stack traces for ordinary Log-level messages so each line stays short; the
        // other log types keep their current setting.
        Application.SetStackTraceLogType(
            LogType.Log,
            StackTraceLogType.None);
    }

    private static bool debugging = false;

    public static void Log(string sender, bool overrideDebug = false)
    {
        if (debugging || overrideDebug)
        {
            // Get the current method's information
            StackTrace stackTrace = new StackTrace(fNeedFileInfo: true);
            // Frame 0 is this method, so frame 1 is whoever called Log.
            StackFrame stackFrame = stackTrace.GetFrame(1);
            string methodName = stackFrame.GetMethod().ToString();
            
            UnityEngine.Debug.Log($"{DateTime.Now} :: {sender} => {methodName}");
        }
    }

    public static void Log(string sender, string message, bool overrideDebug = false)
    {
        if (debugging || overrideDebug)
        {
            // Get the current method's information
            StackTrace stackTrace = new StackTrace(fNeedFileInfo: true);
            StackFrame stackFrame = stackTrace.GetFrame(1);
            string methodName = stackFrame.GetMethod().ToString();
            
            UnityEngine.Debug.Log($"{DateTime.Now} :: {sender} => {methodName} : '{message}'");
        }
    }
    
    public static void Log(int indent, string sender, string message, bool overrideDebug = false)
    {
        if (debugging || overrideDebug)
        {
            // Get the current method's information
            StackTrace stackTrace = new StackTrace(fNeedFileInfo: true);
            StackFrame stackFrame = stackTrace.GetFrame(1);
            string methodName = stackFrame.GetMethod().ToString();
            
            // Prefixes four spaces per indent level, so indent 2 gives eight; a negative indent
            // throws ArgumentOutOfRangeException.
            UnityEngine.Debug.Log($"{new String(' ', indent * 4)}{DateTime.Now} :: {sender} => {methodName} : '{message}'");
        }
    }
}
