/*
 * Distinguishes two kinds of record visual; the enum is internal, having no access modifier.
 */
namespace Server76.Launcher.Bridge;

enum RecordVisualKind {
    /// <summary>
    /// Nif is 0, so an unset field of this type reads as Nif.
    /// </summary>
    Nif,
    Dds
}
