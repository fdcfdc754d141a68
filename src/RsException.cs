using System;

/// <summary>
///  An extension of Exception that takes an extra parameter a particular line of code to be easy to trace.
/// </summary>
public class RsException: Exception
{
    /// <summary>
    /// Null when no code is given, including the parameterless constructor.
    /// </summary>
    private string m_code;

    public RsException()
    {
    }

    public RsException(string message, string code=null)
        : base(message)
    {
        m_code = code;
    }

    public RsException(string message, Exception innerException, string code=null)
        : base(message, innerException)
    {
        m_code = code;
    }

    public string Code
    {
        get { return m_code; }
    }
}
