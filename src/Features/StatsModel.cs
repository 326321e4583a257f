using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CyroTec.Features;

/// <summary>
/// One chip in a stat row: an icon, a short text and its tooltip.
/// </summary>
internal sealed class StatChip
{
    public Sprite Icon;
    public string Text;
    public string Tip;
    public bool Dim;
    public bool Live;
    /// <summary>
    /// Chips default to parchment text unless a colour is set.
    /// </summary>
    public Color Color = StatsUi.Parchment;
}

/// <summary>
/// One row of stats. A sparse row carries chips only, with no label or value;
/// that is a legitimate shape.
/// </summary>
internal sealed class StatRow
{
    public Sprite Icon;
    public string Label;
    public string Value;
    /// <summary>
    /// Values default to white.
    /// </summary>
    public Color ValueColor = StatsUi.White;
    public string Tip;
    // Repainted every frame.
    public bool LiveValue;
    public string Note;
    public List<(string, string, string)> Grid;
    public string GridHead;
    /// <summary>
    /// Always present and never replaced, so a row can be filled and read without a null check.
    /// </summary>
    public readonly List<StatChip> Chips = new();
}

/// <summary>
/// One section: a title, a note and its rows, with optional headers for the
/// value and chip columns.
/// </summary>
internal sealed class StatSection
{
    public string Title;
    public string Note;
    public string ValueHead;
    public string ChipsHead;
    /// <summary>
    /// Always present and never replaced; a section with no rows holds an empty list.
    /// </summary>
    public readonly List<StatRow> Rows = new();
}
