// Stand-in for the game's own assembly: the day length and the message hud.
using System.Collections.Generic;
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;
    private void Awake() => instance = this;
}

/// <summary>Shows the messages given to the local player; the last ones are kept.</summary>
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();
    private void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text) => m_shown.Add(type + ": " + text);
}

public partial class Character
{
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }
}
