/*
 * Holds the project title and disclaimer settings in static state shared by all callers.
 */
using UnityEngine;

public static class ProjectInfoManager {

    // called when ProjectTitle is changed
    public delegate void OnInfoChange(string newInfo);
    public static OnInfoChange onTitleChange;

    // Title
    private static string m_projectTitle= string.Empty;
    public static string ProjectTitle {
        get { return m_projectTitle; }
        set {
            // Null becomes an empty string, and listeners are notified on every assignment, even
            // when the title did not change.
            m_projectTitle = value != null ? value : string.Empty;
            if (onTitleChange != null) {
                onTitleChange(m_projectTitle);
            }
        }
    }

    // Disclaimer
    private static string m_disclaimerText;
    public static string DisclaimerText {
        get { return m_disclaimerText; }
        set { m_disclaimerText = value; }
    }
    private static int m_disclaimerDisplayTime;
    public static int DisclaimerDisplayTime {
        get { return m_disclaimerDisplayTime; }
        set { m_disclaimerDisplayTime = value; }
    }
}
