/*
 * Draws a button that opens a one-column drop-down list in Unity's immediate-mode GUI, and must
 * run once per event from OnGUI(). The shorter overload supplies the default "button" and "box"
 * styles and forwards to the full one. The caller keeps showList and listEntry between calls
 * through the ref parameters. The method returns true only on the mouse-up that picks a row.
 */
using UnityEngine;


public class Popup
{
    /// <summary>
    /// Gap in pixels between the button and the list.
    /// </summary>
    private const float TOP_OFFSET = 2f;

    // Note that this function is only meant to be called from OnGUI() functions.
    public static bool List(
        Rect position,
        float listWidth,
        bool downwards,
        bool rightwards,
        ref bool showList,
        ref int listEntry,
        GUIContent normalContent,
        GUIContent hoverContent,
        GUIContent activeContent,
        GUIContent[] listContent,
        GUIStyle listStyle)
    {
        GUIStyle buttonStyle = new GUIStyle("button");
        GUIStyle boxStyle = "box";
        return List(position, listWidth, downwards, rightwards,
            ref showList, ref listEntry, normalContent, hoverContent,
            activeContent, listContent, buttonStyle, boxStyle, listStyle);
    }

    // Note that this function is only meant to be called from OnGUI() functions.
    public static bool List(
        Rect position,
        float listWidth,
        bool downwards,
        bool rightwards,
        ref bool showList,
        ref int listEntry,
        GUIContent normalContent,
        GUIContent hoverContent,
        GUIContent activeContent,
        GUIContent[] listContent,
        GUIStyle buttonStyle,
        GUIStyle boxStyle,
        GUIStyle listStyle)
    {
        bool retVal = false;
        bool use = false;
        Vector2 mousePos = Event.current.mousePosition;
        bool mouseHovering = position.Contains(mousePos);

        switch (Event.current.type)
        {
            case EventType.MouseDown:
                if (mouseHovering)
                {
                    // A mouse-down on the button opens or closes the list; a mouse-down elsewhere
                    // changes nothing.
                    showList = !showList;
                }
                break;

            case EventType.MouseUp:
                // Picking a row and closing the list both wait for mouse-up.
                use = true;
                break;
        }

        if (showList)
        {
            GUI.Toggle(position, true, activeContent, buttonStyle);

            // Cheating by using guistyle height: it's correct for all the items in the list
            float itemHeight = listStyle.CalcHeight(listContent[0], 1.0f);
            float areaHeight = itemHeight * listContent.Length;
            float areaWidth = listWidth;
            // Left-opening lists line up their right edges with the button: x=100, width 80,
            // listWidth 120 gives xOff 60.
            float xOff = position.x + (rightwards ? 0 : position.width - areaWidth);
            float yOff = position.y + (downwards ? (position.height + TOP_OFFSET) : -(areaHeight + TOP_OFFSET));
            Rect areaRect = new Rect(xOff, yOff, areaWidth, areaHeight);
            GUI.Box(areaRect, string.Empty, boxStyle);
            int newListEntry = listEntry;
            if (areaRect.Contains(mousePos))
            {
                // Row under the cursor, for example mouse y 45, yOff 30, itemHeight 10 gives row
                // 1.
                newListEntry = (int)((mousePos.y - yOff) / itemHeight);
                if (use)
                {
                    retVal = true;
                    listEntry = newListEntry;
                }
            }
            // Highlights the hovered row, or else the stored entry; the grid's own return value is
            // ignored.
            GUI.SelectionGrid(areaRect, newListEntry, listContent, 1, listStyle);

            if (use)
            {
                // Hide the list if user clicks outside (and don't use the event).
                if (!position.Contains(mousePos))
                {
                    // A mouse-up on the button itself leaves the list as the mouse-down toggle set
                    // it.
                    showList = false;
                }
            }
        }
        else
        {
            GUI.Toggle(position, false, (mouseHovering ? hoverContent : normalContent), buttonStyle);
        }

        return retVal;
    }
}
