/*
 * Holds the teaching sentences shown beside the LegacyB labs as one static table keyed by lab
 * kind, with no logic of its own. Each value is an ordered array of plain sentences, and a caller
 * picks a sentence by its position, so the order of each array is part of how it is read and not
 * only how it looks. Arrays differ in length, from three entries for most kinds up to ten for
 * stretching-comparison, and several hold blank entries between real ones.
 */
namespace Atlas.Windows.LegacyB;

/// <summary>
/// Commentary for each LegacyB lab, read by index in LegacyBLabs.Create. An empty entry marks an
/// index that kind never reads.
/// </summary>
public static class TeachingTextB
{
    /// <summary>
    /// Fifteen kinds are listed. Because entries are found by position, a blank keeps every later
    /// sentence at its index: affine-fit's blank at 0 keeps its first sentence at 1,
    /// background-comparison's blanks at 3 to 5 keep the cloud warning at 6,
    /// stretching-comparison's blanks at 3 to 6 and 8 keep the black-subtraction sentence at 7 and
    /// the identity sentence at 9, and threshold-selection's blanks at 2 and 3 keep the equality
    /// rule at 4. Deleting a blank or inserting a sentence mid-array moves every later one. Figures
    /// such as the 6 × 4 grid, the 5 × 5 sky grid and the peak near 14.4 are literal text here.
    /// </summary>
    public static readonly Dictionary<string, string[]> Text = new()
    {
        ["sampling"] = [
            "Four exposures measure the same invented profile; a finer output grid only gets a value where some measurement footprint reaches it.",
            "Without distinct subpixel offsets all four exposures sit on the same positions, so a finer grid leaves uncovered bins, shown in orange.",
            "Each bin is the overlap-weighted mean of the measurements whose footprints touch it; a bin that no footprint reaches stays empty."],
        ["rgb-channels"] = [
            "Each pixel holds separate red, green and blue values; here you decide which source feeds each output channel and how strongly.",
            "Swapping or scaling channels changes the colour but adds no information; the three component images stay the same.",
            "A gain above one can push channel values past display white; the readout counts those samples instead of hiding them."],
        ["affine-fit"] = [
            "",
            "Ten invented pairs relate a reference value to a target value; a straight line is fitted only to the pairs inside the chosen interval.",
            "A narrow interval leaves few pairs to fit, and one contaminated pair can pull the line away from all the others.",
            "The fit is ordinary least squares on the accepted pairs, while the RMS readout uses every pair, so excluded pairs still show in it."],
        ["local-contrast"] = [
            "Each sample is remapped through the histogram of its own neighbourhood, so faint texture can gain contrast.",
            "The histogram cap limits how strongly one brightness can be stretched; watch the noise in the flat dark corner as you raise it.",
            "A cap factor of one gives an even distribution and leaves the input unchanged; larger caps allow stronger redistribution."],
        ["coarse-tone"] = [
            "A wide local mean separates the broad brightness from the fine detail that rides on it.",
            "Only the coarse base is compressed; the detail residual, input minus base, is added back unchanged.",
            "The base is a cyclic Gaussian mean, and the blend mixes the recombined result with the original input."],
        ["restoration"] = [
            "A known invented scene is blurred and lightly textured, then estimated back by repeated Richardson-Lucy iterations.",
            "More iterations sharpen the peaks but also amplify the texture, so the error against the known truth need not fall.",
            "The estimate starts flat at the observation's mean, and a wrong assumed blur width is built into every iteration."],
        ["psf-profiles"] = [
            "A Gaussian and a Moffat profile can share the same full width at half maximum and the same peak.",
            "The Moffat profile keeps brighter wings far from the centre, and a smaller beta makes those wings stronger.",
            "The analytic area grows as beta falls towards one, where the Moffat volume becomes infinite and the profile is rejected.",
            "The cut draws both profiles whatever you preview, so their wings can be compared directly."],
        ["range-mask"] = [
            "A range mask selects samples by brightness, between a lower and an upper bound.",
            "The feather softens membership near each bound, and the spatial blur then softens the mask's edges in the image.",
            "Inversion comes last, after feathering and blur, so it swaps selected and unselected participation exactly."],
        ["background-comparison"] = [
            "The input adds an invented uneven glow to a scene with a faint extended cloud; the aim is to remove the glow and keep the cloud.",
            "A plane and a coarse smooth surface are each fitted to 25 sky measurements on a 5 × 5 grid, then subtracted from the input.",
            "The error readouts compare each estimate with the known invented sky, which a real image never provides.",
            "", "", "",
            "If cloud light is measured as sky, the model removes real signal, so a flatter background is not proof of success."],
        ["stretching-comparison"] = [
            "A stretch brightens faint linear values for display; compare how brightness and colour change together.",
            "Each curve family is solved so that the prepared median intensity lands exactly on the target median.",
            "One gain for RGB keeps each pixel's channel ratios, while mapping each channel separately can shift its colour.",
            "", "", "", "",
            "Black subtraction sets the faintest values to zero before the curve, and the display clips values above white.",
            "",
            "With the target equal to the prepared median every family reduces to the identity, which the Identity button sets up."],
        ["exposure-recovery"] = [
            "A long exposure saturates at the bright core; a shorter exposure of the same scene keeps that core below white.",
            "A long sample is used wherever it is below saturation; the short one is used only where the long one reads one.",
            "Each selected sample is divided by its own exposure time, which puts long and short measurements on one radiance scale.",
            "If the short exposure is excluded or also saturates, the pixel stays missing, shown in red, rather than being guessed."],
        ["grid-resampling"] = [
            "Thirty-two fixed measurements sample an invented continuous profile; resampling only redistributes them onto a new grid.",
            "Nearest sample repeats existing values, and linear interpolation blends the two nearest ones.",
            "A finer output grid adds values between the measurements but cannot recover detail narrower than their spacing.",
            "Integer block averaging keeps the input mean exactly, but only when each output value covers a whole number of input samples.",
            "No method adds observations: the narrow peak near 14.4 stays as poorly measured as the input samples left it."],
        ["pixel-permutation"] = [
            "A rotation or mirror moves every sample to a new position without changing any value.",
            "A quarter turn swaps width and height, so the 6 × 4 grid becomes 4 × 6.",
            "Mirrors reverse handedness while rotations preserve it, and all 24 samples remain present either way."],
        ["neighborhood-detail"] = [
            "Blurring replaces each sample with a weighted average of its neighbours, which spreads detail out.",
            "The signed difference between the original and the blur holds the detail, and sharpening adds it back times the gain.",
            "Sharpened values can overshoot below zero or above one; the display clips them, but the numbers keep them.",
            "Injected variation is amplified along with real detail, as the injected-difference RMS readout shows."],
        ["threshold-selection"] = [
            "A threshold turns every sample into zero or one by comparing its value with a single number.",
            "The decision uses values only, so faint parts of a star and bright noise can fall on either side of it.",
            "", "",
            "A value exactly equal to the threshold is selected, because only values below it become zero.",
            "With RGB values each channel is compared separately, so one pixel can be selected in red but not in blue.",
            "Moving the threshold only changes which values turn white; it never finds where an object really ends."],
    };
}
