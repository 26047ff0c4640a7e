// Plain stand-in for the host game's own item types: only the members that the plug-in reads, writes and patches.
// Every method that the plug-in's Harmony patches name is kept from being inlined, so that its patch runs.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Item
{
    public string itemName;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int scrapValue;
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public int scrapValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void GrabItem()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void EquipItem()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DiscardItem()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnNetworkSpawn()
    {
    }

    // Sets the item's value and shows it on each of its scan nodes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        foreach (ScanNodeProperties scanNode in GetComponentsInChildren<ScanNodeProperties>(true))
        {
            scanNode.scrapValue = setValueTo;
            scanNode.subText = "Value: $" + setValueTo;
        }
    }
}
