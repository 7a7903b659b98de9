/*
 * Wraps a FormatPicker, seeded with the current machine and screen format, in a Cancel/Create
 * dialog; after it closes the caller reads the chosen machine and format back through the two
 * properties, which read straight from the picker.
 */
using System.Windows;
using TitanPaint.App.Services;
using TitanPaint.Core.Hardware;

namespace TitanPaint.App.Dialogs;

/// <summary>New-project dialog — pick a model and a screen format, both grouped.</summary>
public sealed class NewProjectDialog : DialogBase
{
    private readonly FormatPicker picker;

    public NewProjectDialog(Window owner, MachineKind machine, ScreenFormat current) : base(owner, Loc.Get("New.Title"))
    {
        picker = new FormatPicker(machine, current);
        Body.Children.Add(picker);
        AddButton(Loc.Get("Common.Cancel"), accept: false, isDefault: false, isCancel: true);
        AddButton(Loc.Get("New.Create"), accept: true, isDefault: true, isCancel: false);
    }

    public MachineKind Machine => picker.Machine;
    public ScreenFormat Format => picker.Format;
}
