// Stand-in for the game: a computer's message boxes (text with a close button and an optional second choice).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Message_Manager : MonoBehaviour
{
    public class Message_Packet
    {
        public string type = "default";
        public string message = "";
        public string closeText = "Close";
        public Vector2 screenPos;
        public Action closeFunction;
        public string aText;
        public Action optionAFunction;
    }

    public readonly List<Message_Packet> open = new List<Message_Packet>();

    public void CreateMessage(Message_Packet packet)
    {
        if (packet == null) return;
        open.Add(packet);
        Debug.Log("[Message] " + packet.message + " [" + packet.closeText + (packet.aText != null ? " | " + packet.aText : "") + "]");
    }

    /// <summary>Presses the newest message's close button.</summary>
    public void PressClose()
    {
        if (open.Count == 0) return;
        var p = open[open.Count - 1];
        open.RemoveAt(open.Count - 1);
        p.closeFunction?.Invoke();
    }

    /// <summary>Presses the newest message's second choice.</summary>
    public void PressOptionA()
    {
        if (open.Count == 0) return;
        var p = open[open.Count - 1];
        open.RemoveAt(open.Count - 1);
        p.optionAFunction?.Invoke();
    }
}
