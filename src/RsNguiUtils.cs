/*
 * NGUI helpers that shorten text to fit a label's line width and clone a component's object in
 * place.
 */
using UnityEngine;
using System;

public class RsNguiUtils {
    private static bool IsTextTooLargeForLabel(string txt, UILabel label) {
        // A line width of zero or less means no limit, so any text fits.
        if (label.lineWidth <= 0) { return false; }
        Vector2 textSize = label.font.CalculatePrintedSize(txt, true, UIFont.SymbolStyle.None);
        textSize.Scale(label.transform.localScale);
        return (textSize.x > label.lineWidth);
    }

    public static void FitTextIntoLabel(string txt, UILabel label, string cutoffString = "...") {
        if (!String.IsNullOrEmpty(txt)) {
            string txtFitted = txt;
            // Drops one character at a time and appends the cutoff string until the measured text
            // fits, so Hello becomes Hell..., then Hel..., and so on. If nothing fits, only the
            // cutoff string remains. Null or empty text is assigned unchanged.
            for (int n = txt.Length; n > 0 && IsTextTooLargeForLabel(txtFitted, label); --n, txtFitted = txt.Substring(0, n) + cutoffString) ;
            txt = txtFitted;
        }

        label.text = txt;
    }

    /// <summary>
    /// Clones the component's GameObject under the same parent with the same local pose, names the
    /// clone and returns the clone's component of the same type.
    /// </summary>
    public static T CloneComponent<T>(T component, string name) where T : Component {
        if (component == null) { return null; }
        Transform original = component.transform;
        GameObject clone = (GameObject)UnityEngine.Object.Instantiate(original.gameObject);
        clone.name = name;
        // Reparenting keeps the world pose, so the local position, rotation and scale are copied
        // again afterwards.
        clone.transform.parent = original.parent;
        clone.transform.localPosition = original.localPosition;
        clone.transform.localRotation = original.localRotation;
        clone.transform.localScale = original.localScale;
        return clone.GetComponent<T>();
    }
}
