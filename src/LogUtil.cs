/*
 * Builds an in-memory log as one growing string: each level method stamps the message with
 * Time.time and a level tag, then appends it with a CRLF. LogText returns everything accumulated
 * so far. Debug entries are dropped unless the debug flag, on by default, is set.
 */
using UnityEngine;

public class LogUtil
{
    public static bool DebugMode
    {
        set
        {
            m_debugMode = value;
        }
    }

    public static string LogText
    {
        get
        {
            return m_logText;
        }
    }

    public static void Debug(string msg)
    {
        if (!m_debugMode) return;
        msg = "[" + Time.time.ToString() + "]  DEBUG: " + msg;
        m_logText += msg + "\r\n";
    }

    public static void Info(string msg)
    {
        msg = "[" + Time.time.ToString() + "] " + msg;
        m_logText += msg + "\r\n";
    }

    public static void Warning(string msg)
    {
        msg = "[" + Time.time.ToString() + "]  WARNING: " + msg;
        m_logText += msg + "\r\n";
    }

    public static void Error(string msg)
    {
        msg = "[" + Time.time.ToString() + "]  ERROR: " + msg;
        m_logText += msg + "\r\n";
    }

    /// <summary>
    /// Divides by 1024 while the value exceeds 10240 and a larger unit remains. For example, 20480
    /// gives 20KiB, while 10240 stays 10240B; integer division truncates.
    /// </summary>
    public static string B2S(long sizeInBytes)
    {
        string[] units = { "B", "KiB", "MiB", "GiB" };

        long order = 0;
        long size = sizeInBytes;
        while (size > 1024 * 10 && order < units.Length - 1)
        {
            order++;
            size /= 1024;
        }

        return size + units[order];
    }

    private static bool m_debugMode = true;
    private static string m_packageName = "[com.talvonia.walk]";
    private static string m_logText;
}
