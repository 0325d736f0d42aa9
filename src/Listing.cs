/*
 * Plain mutable record for one entry: its text, price, building and details, flags, timing and
 * text size, labels, optional act and print callbacks, and map and photo locations.
 */
using System;
using UnityEngine;

namespace SoDLorradexslist;

internal sealed class Listing
{
    public string Line = "";
    public int Price;
    public string Building = "";
    public string Details = "";
    public bool Disk;
    public bool Have;
    public float Next;
    public float TextSize;
    public string EditionKey = "";
    public string ActLabel = "";
    public string PrintLabel = "Print";
    public Func<string> Act;
    public NewGameLocation Map;
    public NewGameLocation Photo;
    public Func<ComputerController, string> Print;
    public bool PrintRedraws;
}
