/*
 * Declares the contracts a feature object can implement so the property editor can ask it three
 * kinds of question. It can ask which choices are offered and what they read as, and the numeric
 * bounds for each editor scope. It can also ask which rows show and with what text, and it tells
 * the object of an edit. The file also holds the projection settings several features share, and
 * one preview setting that is shared by every editor.
 */
using System;

namespace AdvancedSurfaceTools
{
  // A part can answer the two questions the editor cannot work out for itself — whether a value is
  // offered, and what each value is called.
  public interface IPageChoices
  {
    bool Offered(string property, object value);
    string ChoiceText(string property, object value);
  }

  // A part can give the editor the bounds of a number for one editor scope.
  public interface IEditorRanges
  {
    /// <summary>
    /// Returns whether bounds apply. Because min and max are out parameters, an implementation must
    /// assign both even when it returns false.
    /// </summary>
    bool Range(string property, int scope, out double min, out double max);
  }

  // A part can decide which rows show, what they are called, how a value reads, and hear of an edit.
  public interface IEditorTexts
  {
    bool RowShown(string property, int scope);
    string Caption(string property, int scope);
    string ValueText(string property, object value, int scope);
    void Edited(string property, object before, int scope);
  }

  // The settings a projected mapping shares, whichever feature holds them.
  public interface IProjectionSettings
  {
    /// <summary>
    /// Mode has only a getter, so this contract lets a caller read the mapping mode but not change
    /// it, while every other setting here can be written.
    /// </summary>
    MappingMode Mode { get; }
    ProjectionDirection Direction { get; set; }
    bool ReverseDirection { get; set; }
    string PlaneName { get; set; }
    double PlaneNormalX { get; set; }
    double PlaneNormalY { get; set; }
    double PlaneNormalZ { get; set; }
  }

  // The preview the editor builds while a feature is edited.
  public static class PreviewChoice
  {
    /// <summary>
    /// One static value shared by all editors. It starts as PreviewMode.Fast because Fast is that
    /// enum's first member.
    /// </summary>
    public static PreviewMode Mode;
    public const string Description = "Fast: a light mesh on the model right after each change (the feature's own points, without its surfaces). Full: the real result after each change (waits until you stop; Esc cancels). None: nothing until OK. 'Full preview now' builds the real result once — it shows what the mesh cannot (gaps, a solid that does not close), and OK then takes that build.";
  }
}
