/*
 * Machine kind, screen mode and display profile choices; mode values are stored as bytes.
 */
namespace TitanPaint.Core.Hardware;

public enum MachineKind { Classic, Plus }
public enum ScreenMode { Mode0 = 0, Mode1 = 1, Mode2 = 2 }

public enum DisplayProfile { Reference, Monitor }
