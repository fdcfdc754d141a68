using UnityEngine;
using System;

public class RsNguiUtils {
    private static bool IsTextTooLargeForLabel(string txt, UILabel label) {
        if (label.lineWidth <= 0) { return false; }
        Vector2 textSize = label.font.CalculatePrintedSize(txt, true, UIFont.SymbolStyle.None);
        textSize.Scale(label.transform.localScale);
        return (textSize.x > label.lineWidth);
    }

    public static void FitTextIntoLabel(string txt, UILabel label, string cutoffString = "...") {
        if (!String.IsNullOrEmpty(txt)) {
            string txtFitted = txt;
            for (int n = txt.Length; n > 0 && IsTextTooLargeForLabel(txtFitted, label); --n, txtFitted = txt.Substring(0, n) + cutoffString) ;
            txt = txtFitted;
        }

        label.text = txt;
    }
}
