/*
 * Records describing one adjustable lab control and a lab definition pairing an ID, title, compute
 * function and controls.
 */
namespace Atlas.Windows;

public record LabControlSpec(
    string Key,
    string Label,
    double Minimum,
    double Maximum,
    double Initial,
    bool Advanced = false,
    string[]? Choices = null,
    bool Toggle = false,
    bool Integer = false);

public record NewerLabSpec(
    string ID,
    string Title,
    Func<LabParameters, LabResult> Compute,
    params LabControlSpec[] Controls);
