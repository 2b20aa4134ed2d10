// Part of the game stand-in: the one-instance pattern of the game's managers (ZNet, ZNetScene,
// ObjectDB, ZoneSystem, Hud, MessageHud, DamageText, InventoryGui): Awake makes the component the
// static instance, OnDestroy clears it.
using UnityEngine;

public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    public static T instance { get; private set; }

    protected virtual void Awake()
    {
        instance = (T)this;
    }

    protected void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
