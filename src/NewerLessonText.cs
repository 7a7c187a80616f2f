/*
 * Holds the fixed English teaching text for a set of image-processing lessons, with each lesson
 * looked up by the same kebab-case string key. Prose and Steps both cover fourteen lessons under
 * an identical key set. TrackIntroductions covers only "debayer-cfa" and "masked-progression", so
 * a lookup for any other key there finds nothing. Every value is a string array, and the position
 * of each string is the only thing that tells one paragraph or step apart from the next. Nothing
 * here computes anything. The formulas, ranges and constants quoted inside the strings are text
 * only, so changing lesson code does not update them.
 */
namespace Atlas.Windows;

/// <summary>
/// Being static, this class is only a container for the three tables and can never be instantiated.
/// The field initializers run in textual order when the type is first used, so every dictionary is
/// fully populated before any caller can read it.
/// </summary>
public static class NewerLessonText
{
    /// <summary>
    /// Maps a lesson key to its explanatory paragraphs, with array order giving paragraph order.
    /// Each entry is written as ["key"] = [...], which uses the indexer setter rather than Add. A
    /// repeated key would therefore silently replace the earlier array instead of throwing. No
    /// comparer is passed, so keys match by exact, case-sensitive ordinal comparison. Reading an
    /// absent key through the indexer throws KeyNotFoundException, while TryGetValue returns false.
    /// The readonly modifier fixes only which dictionary the field refers to. Its entries, and the
    /// arrays inside them, can still be changed by any code that holds the reference.
    /// </summary>
    public static readonly Dictionary<string, string[]> Prose = new()
    {
        ["fourier-pair"] =
        [
            "A Fourier transform describes repeating brightness patterns by amplitude (how much) and phase (where the wave starts). The inverse combines them back into pixels. Real images require linked pairs of complex coefficients; this experiment edits both together.",
            "The Advanced frequency selection remains active. Reset restores the dominant pair (3,1), unit amplitude and zero phase change.",
            "F(k,l)=Σ I(x,y) exp[−2πi(kx+ly)/16]/256. The inverse sums F exp[+2πi(kx+ly)/16] without a scale. Two direct separable passes compute each transform; the boundary is periodic and no padding is applied. The unedited round trip checks numerical reconstruction, not the truth of an altered image.",
            "For a real input F(−k,−l)=conjugate F(k,l). One selected non-self-conjugate coefficient is multiplied by gain×exp(i·phase); its opposite is explicitly conjugated. Other coefficients and DC are unchanged. Mean-square input equals Σ|F|² in this normalization (Parseval). Magnitude is |F|, not power |F|²; losing phase usually prevents the original reconstruction.",
            "PixInsight connection: FourierTransform creates two related component images; preserve both and their PCL:FT metadata for InverseFourierTransform. Native padding, component rescaling, input checks, inverse magnitude assignment and final range policies differ from this raw periodic lesson. This is not a frequency-filtering prescription or native-output comparison.",
        ],
        ["channel-offset-gain"] =
        [
            "The invented RGB field starts with red shifted right 1.2 and up 0.6 samples and multiplied by 0.85; blue shifted left 0.9 and down 0.8 and multiplied by 1.12. Green is the unchanged reference. These constants describe this lesson, not real-image settings. The source scene is deliberately achromatic so relative channel errors have a known meaning.",
            "Errors use only common valid samples inside a fixed 8-sample interior margin. Black unsupported borders are not measurements. R−G and B−G compare channels in this deliberately gray scene; they do not establish an astronomical white balance. Gain or translation cannot restore information lost through earlier interpolation.",
            "ChannelMatch’s examined public source translates before multiplying, with fixed bicubic interpolation for fractional offsets. This lesson uses bilinear interpolation and a stricter closed sample-centre support rule; it does not reproduce native border handling, integer sample conversion, alpha/metadata consequences or automatic alignment. For spatially varying distortion or physical colour calibration, a constant channel shift/gain is insufficient.",
            "This button uses the scene’s known construction; it estimates nothing from an unknown image. Interpolation prevents exact recovery.",
            "For output(x,y), read source(x−dx,y−dy) with the four nonnegative bilinear weights, then multiply by gain. Positive-weight taps must all have valid support and source coordinates must lie in[0,w−1]×[0,h−1]. Unsupported output is displayed black but excluded from errors. This stricter domain is not native border extrapolation.",
            "With n split passes, each uses(dx/n,dy/n) and gain^(1/n), so the intended continuous displacement and multiplier are unchanged. Discrete repeated interpolation broadens the effective filter and can discard extra boundary support. It is not equivalent to one resampling. Green remains untouched, unlike native independently selectable RGB controls.",
            "Arrays/metrics retain raw values; display samples clamp to[0,1]. Relative RGB error is meaningful only for this known achromatic scene, not photometric calibration, flat-field correction or wavelength-dependent structure. All ranges and constants are original lesson choices, not native defaults/recommendations.",
        ],
        ["debayer-cfa"] =
        [
            "The scene and numbers are illustrative, not PixInsight settings. This model covers four ordinary Bayer patterns, not X-Trans, VNG, Superpixel, camera metadata, noise, white balance or CFA drizzle. It normalizes available edge neighbours rather than copying a reconstructed border pixel as the installed Debayer manual describes.",
            "In an OSC workflow, establish the actual raw-file pattern and retain calibrated CFA sources before judging a reconstructed RGB working image. See How to use and Workflow for the real process route and the distinct CFA-drizzle requirements.",
            "Changing the sensor pattern creates new CFA samples. Interpret CFA as remains an independent choice, so a mismatch is intentional and visible.",
            "Errors are root-mean-square differences from our known scene across every RGB component, including edges. Lower means closer in this particular invented example, not a universal method ranking.",
            "Kept means the raw measurement is copied into that labelled component. Estimated means neighbours supplied the value. Even a kept value belongs to the wrong colour if the pattern labels are wrong.",
            "Bilinear retains the assumed measured component. Missing green at red/blue sites averages axial green neighbours; the opposite red/blue component averages diagonals. At green sites the missing red/blue component uses the corresponding row or column pair. Edge weights are renormalized over available samples. Nearest uses the closest matching filter site, with row-major tie-breaking.",
            "Smooth colour ramps are recovered exactly at interior sites by the matching bilinear stencil; the truncated boundary rule can still have error. One-pixel stripes expose colour aliasing: different underlying colour scenes can share the same CFA measurements. Neither copying nor averaging can guarantee the original scene is recoverable.",
        ],
        ["cosmetic-defects"] =
        [
            "A hot pixel is unusually bright; a cold pixel is unusually dark. This synthetic field contains four genuine stars, background variation and nine deliberately injected defects. A bright point alone does not prove a detector defect.",
            "In the RGGB scene, each displayed grey sample measures one synthetic colour response. Matching sites uses offsets of two pixels in each direction; the two green site classes remain separate. Compare with cross-site neighbours to see why a colour mosaic needs deliberate sampling geometry.",
            "For each site, m = median(neighbours), s = max(0.012, 1.4826 × median(|neighbour − m|)). Detect selected hot/cold sites when v − m is respectively greater than k·s or less than −k·s, with k = 12 − 11.3 × sensitivity. Replace by (1−amount)·v + amount·m. Edges use only available neighbours; fewer than three disables detection. These constants define this exercise and are not native settings.",
            "A lower error at known injected defects does not excuse damage elsewhere. At Amount zero, the classification mask remains visible while the output is unchanged. This toy omits master-dark and defect-list strategies and the native classifier's additional star-protection predicates.",
            "Use the process walkthrough for actual CosmeticCorrection controls and file handling. This experiment teaches the sensitivity trade-off, not a transferable numeric recipe.",
        ],
        ["lrgb-luminance"] =
        [
            "A brightness scale different from one deliberately breaks source matching. An offset moves only L; it does not align or repair either input. These controls remain active when switching learning mode.",
            "Clipping forces a channel back between black and white. The Y clipping-error and colour-residual RMS numbers describe damage from clipping. RGB change RMS instead measures all output change from the original colour source, including the intended combination and clipping; zero means the output equals that source. These numbers do not prove a scientifically correct image.",
            "For linear RGB, Y=w·RGB and C=RGB−Y·(1,1,1). We form Yt=(1−a)Y+a·L and raw RGB=Yt·(1,1,1)+c·C. The positive D65 weights sum to one. Before clipping, w·raw=Yt and the residual is c·C; this is an opponent residual, not CIE a*/b* or a calibrated saturation measure.",
            "Each raw channel is then clipped to [0,1]. The Y error and chroma RMS error measure the damage caused by that clipping; preservation is not claimed afterwards. Even zero L can leave signed raw colour residuals, which cannot all fit a black RGB pixel. L gain is applied before the mix; offsets sample the original analytic L field with repeated edges. No measured flux or registration algorithm is implied.",
            "Toy controls and defaults are not PixInsight recommendations. Sources are synthetic linear RGB, with a fixed display encoding shared by input and output. No working-space choice, CIE L* conversion, noise reduction or native process execution is simulated.",
            "Grey: original Y · dashed blue: requested Y · orange: after clipping. The numeric errors also report any change; the profile samples only the centre row.",
        ],
        ["masked-progression"] =
        [
            "Illustrative values are not native settings. This grayscale gamma-blend lesson omits native MTF scheduling, measured background selection, clipping, RGB mask modes and external application masks. It cannot recover saturated signal, improve exposure signal-to-noise or predict native halos.",
            "Histogram: gray is input; accent is the selected stage. Every bin counts original synthetic locations, including stars and cloud. A higher peak or brighter background is not additional signal.",
            "In PixInsight, retain the calibrated linear master and judge a real stretch’s background selection, bright structures, clipping and color. HistogramTransformation exposes a rational midtones transfer with separate clipping; GHS offers its own curve and protection policies. Neither process is the unmasked gamma comparator used here.",
            "At each stage, propose G(x)=xᵍ and blend y=x+(1−s·x)(G(x)−x). Protection M=s·x is recomputed from the current scalar image; white in the displayed mask means protected. The input before that stage, not the final image, supplies M. At stage zero no mask has been applied.",
            "Reference schedule bⱼ=b₀+(t−b₀)j/N, b₀=0.018. With b=bⱼ₋₁, choose g=ln[b+(bⱼ−b)/(1−s·b)]/ln(b). This solves this blend’s reference exactly; it is not native MaskedStretch’s MTF schedule.",
            "With s=0, repeated powers compose into the same final gamma as the one-step curve, so changing iteration count has no final effect. With s>0 the evolving blend changes that composition. Black and white stay fixed. The guarded parameter domain is finite and tested; no color ratios, native halo behavior or optimum iteration count are inferred.",
            "Input 0→1 horizontally · output 0→1 vertically. Accent: selected progressive stage; orange: final one-step gamma; gray: identity.",
        ],
        ["mas-spatial-scales"] =
        [
            "Recovery change RMS compares result with the log-only baseline, not with truth. Background uses original samples below0.04; its change is not a noise or SNR measurement. Clipping loses samples even if the result looks more dramatic.",
            "All controls are toy model choices, not PixInsight settings. Grayscale samples, a fixed curve and Gaussian residuals omit native MAS statistics, median-transform recovery, colour, calibration and real-image processing. Switching mode retains the current synthetic scene and highlight protection.",
            "The four bands sum back to I within floating-point rounding. They overlap in frequency; σ is not a hard size cutoff and these are RMS amplitudes, not independent energy percentages. Gaussian taps truncate at3σ, normalize and repeat edge samples; this is not an exact continuous/discrete scale-space semigroup.",
            "Let T=log(1+6I)/log7 and B=Gσ(I). Selected residual F+M=I−B. Raw=T+r(1−hT)[1+b(1−B)](I−B); result=clip(raw,0,1). r is recovery, h highlight protection, b background emphasis. Increasing b weights the same signed residual more where B is dark; it does not estimate a sky population or suppress noise. All smoothing occurs before this recovery on the original field.",
            "With r=0 the result is the same fixed curve at every location. With r>0 equal source samples can produce different results if their neighbourhoods differ. Bright-edge halos and clipping are expected failure modes of aggressive additive recovery. Highlight weighting reduces the addition but cannot guarantee preservation or recover saturated data.",
            "Gray: original · dashed: log-only baseline · solid orange: clipped result. Signed band values and clipping counts above explain changes outside the displayed range.",
        ],
        ["mmt-median-scales"] =
        [
            "This synthetic field has three small stars, a thin filament, a broad cloud and a fixed noise pattern. Each median takes the middle value of its sorted neighbourhood samples. Differences between successive median-smoothed images form the layers, using increasing square neighbourhoods. Change a layer's contribution, then check what useful structure disappears with the fluctuations.",
            "Original educational median telescope, not native pure or hybrid MMT output. All numeric controls belong to this lesson.",
            "Comparison reveal: original noisy field versus displayed reconstruction. The third panel's inspection choice does not change this comparison. Reset also restores the reveal midpoint.",
            "The native walkthrough covers pure/hybrid choice, native scale sequences, thresholds, masks and diagnostic modes. This lab supplies none of their numeric settings, and its signed display does not resolve the native manual/module diagnostic-encoding conflict.",
            "C₀ = I. For j = 1,2,3, Cⱼ = median-square(Cⱼ₋₁, radius rⱼ), r = [1,2,4]; Dⱼ = Cⱼ₋₁ − Cⱼ. R = a₁D₁ + a₂D₂ + a₃D₃ + a₄C₃. All a = 1 telescopes to I within floating-point error. These are filled 3×3, 5×5 and 9×9 windows with replicated-edge samples, no decimation and no native multiway structuring element.",
            "Median filtering is nonlinear: in general median(A+B) differs from median(A)+median(B). After this fixed decomposition, changing one contribution is linear: ΔR = Δaⱼ·Dⱼ (or Δa₄·C₃). Changing the synthetic noise recomputes every median layer, so its effect cannot be predicted by adding independently decomposed noise layers. Bands can overlap in represented structure; they are not orthogonal frequency bins.",
            "Error RMS is calculated after reconstruction display-clipping against known truth: background x<14,y<14; star regions within two samples of the three known centres. These are controlled local error tests, not native noise estimates or whole-image quality scores. Display contrast changes only the signed-layer picture; it does not modify R. The absolute Difference uses the clipped display, while the clipping count inspects the raw sum.",
            "Pure native MMT uses special approximately isotropic multiway structures; its median-wavelet hybrid and adaptive denoising are outside this model. These square medians can make directional artifacts and do not predict a native layer size, threshold, Bias, noise estimate or All Changes encoding.",
        ],
        ["local-spatial-fit"] =
        [
            "Original spatial regression lesson · Synthetic images, not PixInsight output",
            "These exposures contain the same aligned stars and cloud. Gain multiplies the signal; offset adds a constant background; a gradient adds a background that changes across the field. A fit estimates a correction by comparing sampled locations with a reference image.",
            "This model uses a constant fitted gain plus a plane or quadratic additive surface. It is not native LocalNormalization’s multiscale or PSF/aperture estimator, XNML interpolation, experimental local scale corrections, registration, noise weighting or rejection for integration. All values are lesson controls, not PixInsight settings.",
            "Advanced fit settings are retained. The reference may contain a false bright patch and fluctuations. Reset lab returns to a clean reference, plane, ordinary fit and 6 × 5 sample grid.",
            "RMS means the root-mean-square difference over all synthetic pixels: smaller is closer. Reference RMS tests agreement with the chosen reference. Clean-truth RMS tests our known invented scene, which is never supplied to the fit and is unavailable for real observations. These use raw results; display panels alone clamp to [0,1].",
            "In PixInsight, normalize after registration and before integration. XNML stores correction functions for matching registered originals; integration can apply them when needed. Already normalized pixel files are a different route: do not apply the same correction again. This lab creates neither files nor integration results.",
            "Global: R≈aT+b. Spatial plane: R≈aT+b+cx+dy. Quadratic adds ex²+fxy+gy². Coordinates x,y span −1…1. A single fitted gain a is used everywhere; only the additive offset surface varies. Actual sampled pairs (T,R,x,y) determine the coefficients, not the injected exposure parameters or clean truth.",
            "Column-pivoted QR rejects numerically unresolved rank. Its diagonal ratio is a warning proxy, not a formal condition number. Residual rejection uses only paired-sample residuals: median-centered 3.5×1.4826×MAD with a 0.003 floor, at most three removals/refits. MAD is the median absolute distance from the median. These are original lesson definitions, not native thresholds. A wrong model can reject genuine structure; robust is not automatically better.",
            "Try Reference contamination with sparse support and compare Plane offset/Quadratic offset, then rejection. Extra coefficients can lower sample error while bending unsampled regions toward reference defects. Judge independent clean-truth error here; real data need independent checks rather than this unavailable oracle. A good fit cannot fix misregistration, a poor reference, saturation or an inadequate spatial basis.",
        ],
        ["comet-reference-frames"] =
        [
            "Six synthetic exposures contain fixed stars and a moving comet. Alignment shifts image samples into one reference frame; it cannot keep two differently moving subjects stationary at once.",
            "Original translation-and-mean lesson, not PixInsight output. The scene has no noise or motion during an exposure; its tail keeps a fixed shape.",
            "Reduce Motion is enabled. Playback is disabled; use Selected exposure to inspect every frame without animation.",
            "RMS describes spread: square each distance, average those squares, then take the square root. A larger nucleus spread means its known positions disagree more in the chosen reference frame.",
            "Playback advances frame order approximately every 0.6 seconds when computation is ready. It is a visual inspection aid, not the acquisition clock. Leaving this lab pauses playback. All distances and errors are toy definitions, not native recommendations.",
            "Position-spread values use the known synthetic coordinates, not a measurement from these pictures. The nucleus-only radius measures the known isolated nucleus component after stacking; it is not a fit to the mixed stars and tail.",
            "Times are [0,45,105,165,240,330] seconds. True nucleus p(t)=(32+v·t/60,30+0.28v·t/60). The endpoint-error experiment estimates p̂(t)=p(t)+(e·t/330,0). Nucleus registration uses Δᵢ=p̂ref−p̂ᵢ; star registration uses Δᵢ=0 because these input stars already share coordinates. Output position is pᵢ+Δᵢ, with x right and y down.",
            "The endpoint error is deliberately interpolated by elapsed time, not frame index. A reference change relocates the aligned subject and changes edge support; it is not extra resolution. A common reference is important when real filter groups are combined. Here the path is known and straight, with no PSF fitting, uncertainty estimate or time-metadata parsing.",
            "Inverse map (x,y)→(x−Δx,y−Δy). Positions outside [0,w−1]×[0,h−1] are unsupported. Nearest chooses the closest sample, ties toward positive coordinates; Bilinear takes the four surrounding samples with nonnegative separable weights. The final row/column repeats its boundary tap at an exact edge. No wrapping or zero-padding contribution enters the mean; supported samples receive equal weight. Fractional translation can blur the sampled nucleus even with perfect coordinates.",
            "Position RMS = sqrt(mean(|aligned true nucleus−true reference nucleus|²)); star displacement RMS uses |Δᵢ|. These are geometric offsets around a reference, not fitted centroid uncertainty. Geometric zero does not guarantee exact sampled centroids: nearest rounding and bilinear smoothing still act on the pixels. Nucleus-stack RMS radius is the square root of its intensity-weighted second central moment from a separately generated nucleus-only component, after identical resampling/support averaging. It measures synthetic core spread, not the full comet tail or a native PSF estimate.",
            "The stack leaves stars present. Native operand subtraction, PSF refinement, nonlinear paths, changing tails, outlier rejection, drizzle metadata and scientific composition need their real workflow evidence. This lesson has instantaneous noiseless frames, no rotation/scale change and no within-exposure motion blur or flux-preservation promise.",
        ],
        ["restoration-psf"] =
        [
            "Original classical Richardson–Lucy lesson · not BlurXTerminator output",
            "Errors compare displayed values with known synthetic truth in fixed regions. They are not estimated camera noise, SNR or a real-image quality certificate. Clipping counts use raw estimates; the difference view shows change, not error to truth.",
            "Before/after always compares blurred observation with classical RL restoration, even when the inspection menu shows unsharp contrast or difference.",
            "All controls are toy definitions, not native BXT settings or recommended values. The model uses one fixed grayscale PSF, periodic edges and a deterministic perturbation; no star-dependent neural correction, colour, measured PSF, real data or trained model runs here.",
            "H is normalized sampled-Gaussian convolution with circular (wraparound) boundaries. Hᵀ reverses the taps; here the symmetric Gaussian makes Hᵀ=H. H1=Hᵀ1=1, so the RL normalization divisor Hᵀ1 is one. Periodic edges are a teaching boundary, not a real-sky or native-BXT boundary rule.",
            "Start f₀=max(observation,10⁻¹²). Update fₖ₊₁=fₖ·Hᵀ[observation / max(Hfₖ,10⁻¹²)]. Products/division are per sample; iterates remain nonnegative and are not clipped between steps. Iterations0 returns the observation unchanged; all-zero data stays zero. The tiny guard modifies exact theory near zero. Unsharp instead computes y+(N/8)(y−Hy), a separate arbitrary lesson gain.",
            "The perturbation is fixed bounded arithmetic texture, not Poisson samples. RL is a classical nonnegative data-fit update, not a correctly calibrated likelihood/noise estimator for this perturbation. More iterations can fit its fluctuations; mismatched assumed PSFs can oversharpen or leave blur. Neither fitting the blurred observation nor making a narrow peak proves the underlying scene is correct.",
            "Ringing is a bright/dark rim around a sharp feature. Unsharp contrast can produce raw negative rims and overly bright peaks that display clipping hides; the counts and stellar profile expose that trade-off. Nonnegative RL still permits incorrect peaks and structure when assumptions fail. These classical errors are not a test of neural hallucinations: no trained model runs here, and a sharp-looking detail needs evidence beyond appearance.",
            "The last sum checks the periodic operator’s numerical intensity bookkeeping, not astronomical flux calibration. The epsilon floor can slightly change exact conservation. Regions: stars within5 pixels of each known centre; galaxy ellipse centred(48,35), radii20×13; background x<12,y<12. Errors are after display clipping. No PSF fitting, spatially varying aberrations, photon noise, saturated-data recovery or learned-detail behavior is reproduced.",
            "Gray solid: true blur · orange dashed: assumed PSF. Horizontal −14…14 samples, same vertical peak scale. The 2D operator is the outer product of these taps; tails truncate at3σ and normalize.",
            "x=10…30 at y=16: gray short dash truth; blue solid observation; orange long dash RL; purple dotted unsharp. Peaks and halos must be judged together with the known-truth region errors.",
        ],
        ["noise-detail-tradeoff"] =
        [
            "Noise is unwanted variation in measured brightness. This invented field separates a known clean scene from added fluctuations, so you can check whether a smoother result also preserves stars and fine texture.",
            "Classical binomial-filter lesson, not NoiseXTerminator or PixInsight output.",
            "Error RMS averages squared differences from the known clean scene, then takes the square root. Smaller means closer in that region, not necessarily more retained information. Errors use raw samples; pictures alone clip to [0,1].",
            "Before/after: noisy input versus classically filtered result, on the same fixed grayscale display. The clean reference is a separate truth check, not an input to filtering.",
            "Background means x<12,y<12; star regions lie within two samples of four known star centres; fine texture is x=32…63,y=8…23. All errors compare raw values to clean truth. Noise-free signal change applies the same filter to the clean scene only as a diagnostic. Retained texture projection = dot(filtered known texture,known texture)/dot(known texture,known texture), not a noise fraction or perceptual score.",
            "N = S + σz, where z is a fixed-seed Box–Muller pseudo-Gaussian sequence. σ is Added noise amount, not a measured camera standard deviation. P = (1−a)N + a(K*N), with a the smoothing strength. K is separable: each axis uses centered binomial coefficients of order 2r normalized by 2^(2r), r=1,2,4. The corresponding footprints are 3×3,5×5,9×9. Edge coordinates repeat the nearest source sample.",
            "No truth, star mask, protection weight or learned estimator chooses the correction. Nonnegative kernel/blend weights sum to one: constants stay constant and no new raw extrema are introduced. Negative noisy samples and overshoots stay in the calculation; raw and signed-difference displays alone clamp. Image sums near repeated edges need not be conserved, so no photometric-flux guarantee is implied.",
            "Signal-to-noise ratio requires a specified signal and noise-variability estimate. These errors combine residual noise with smoothing bias, and filtering correlates neighbouring errors. A lower background RMS does not measure additional exposure, recovered resolution or a universal SNR improvement. With σ=0, any nonzero change comes from modifying real synthetic signal.",
            "NoiseXTerminator is trained to estimate noise and has documented colour/frequency modes; a learned tool can treat structure differently from this fixed linear filter. Its current controls, models and availability must be checked separately. This lesson does not implement a network, native Denoise/Iterations or HF/LF Scale, and supplies no numeric equivalents.",
            "Horizontal f: 0…0.5 cycles/pixel · vertical amplitude response: 0…1. H(fx,fy)=(1−a)+a·cos^(2r)(πfx)·cos^(2r)(πfy). This exact filter response applies away from repeated edges/in an infinite grid. It is not a sharp frequency cutoff or native model response.",
            "Dotted: clean · dashed: noisy · solid: processed. Same fixed axis; profile display clips, errors above do not. Faint structure and fluctuations at a shared frequency receive the same linear response.",
        ],
        ["star-layer-separation"] =
        [
            "Original local-background experiment · Not StarXTerminator or neural-network output",
            "The introductory image combines an invented nebula with bright and faint stars and broad stellar halos. This experiment finds peaks above an estimated local background, spreads an extraction weight around them, then subtracts the estimated star layer. A compact nebular knot can fool this simple detector.",
            "No private neural model, native parameter, real image or process is used. This scalar linear-additive model does not predict native star detection, colors, input-state handling or recombination policies. Source and processing state matter in the real workflow; additive closure here is not a recipe for separately stretched native layers.",
            "RMS summarizes squared sample differences: smaller is closer to this generated truth. The diffuse region uses true stellar values below 0.001; the stellar region uses values above 0.02. Truth labels are used only for diagnostics, never detection. An empty region is unavailable. These are not real-image noise, flux or accuracy measurements.",
            "A useful starless image lets you treat diffuse structures separately, but residual stars, halos and removed knots require inspection. Vendor notes explicitly acknowledge imperfect separation and input-state dependence. Keep the original and inspect both outputs; this experiment supplies no native settings or entitlement/version claim.",
            "B is the median of the replicated-edge square perimeter at the selected radius; its even sample count uses the mean of the two middle sorted values. Peaks are strict excess I−B above threshold and 3×3 local maxima, with row-major tie resolution. No generated star positions enter detection.",
            "For distance d<r from a seed, feathered weight is (1−(d/r)²)², or 1 with feather off; outside r it is zero. M is the maximum over seeds. Signed estimate H=M(I−B), starless L=I−H, so raw L+H=I within rounding even for a bad M or B. Edited output R=dGain·L+sGain·H. Layer gains cannot repair a mistaken assignment.",
            "All metrics use raw signed arrays. Brightness panels clamp for display; clipping layers before adding can destroy closure. Signed-star diagnostic maps zero to gray0.5 with gain2. Error/change diagnostics are absolute ×4, not signed coefficients. Equal algebraic sums do not establish correct separation or photometric consistency.",
            "Try Nebula without stars: the detector can extract a compact knot even with no true stars. A wider mask can remove more halo but assign diffuse light to H. Change background radius to alter the actual estimator; then change the two layer gains independently. These choices teach ambiguity and processing consequences, not a private network’s behavior.",
        ],
        ["protected-denoise-blend"] =
        [
            "Original filter-and-mask lesson · No neural model or PixInsight output",
            "A denoised estimate can remove fluctuations and fine real detail together. Amount controls how much of that estimate is mixed with the noisy input. Local protection reduces the change in a chosen region; it also keeps that region’s noise.",
            "In real MLDenoise, inspect the selected model and support preview, compare faint structures at matched display and check what changed. The native help defines an original/denoised blend and dark support pixels that protect. Here the estimate is a Gaussian blur and the mask follows chosen synthetic geometry, not native brightness support or a trained network. No lesson value is a native recommendation.",
            "Advanced noise and baseline width remain active. Reset lab restores the introductory example.",
            "RMS is the square root of the average squared difference. These errors compare with the known clean synthetic scene: background uses the upper-left 16 × 16 samples; filament uses locations within one pixel of its known centreline at x=20…75. Neither metric is a real-image noise estimate or a universal quality score.",
            "Blended left · noisy input right. The change checkbox affects only the second preview.",
            "I=S+ε is the noisy input. D=Gσ*I is a normalized separable Gaussian baseline with radius ceil(3σ) and repeated-edge samples. This classical low-pass estimate smooths real narrow structure as well as fluctuations; it does not represent MLDenoise’s selected neural model.",
            "Let P be the chosen soft region weight, p the protection strength, and a the Amount. W=1−pP is the application mask: black protects, white applies. O=(1−aW)I+aWD. All weights stay in [0,1], so output is a convex blend without output clipping. Increasing p reduces |O−I| wherever P>0. It does not guarantee smaller truth error.",
            "The filament mask is an analytic soft band around its invented centreline, tapered at x=10…20 and76…86; star protection is the maximum of three Gaussian neighbourhoods. Entire field has P=1 and No protected region has P=0. Those choices are known scene geometry, not detected or native illumination support. The fixed-seed uniform fluctuations are not a detector/Poisson model. Source and output use a fixed [0,1] display with no separate auto stretch.",
            "Amount zero is identity. With a=1,p=0 the result is D. With p=1,P=1 the input is fully retained. A mask transition varies the mixture spatially and can reveal texture changes. At zero synthetic noise, smoothing can still damage the real filament; a small background RMS does not prove preserved structure or resolution.",
            "x=0…95 · vertical intensity0…0.8. Short-dashed gray input; long-dashed orange baseline; solid accent blended result. These are actual output samples, not a fitted profile or native neural response.",
        ],
    };

    /// <summary>
    /// Maps the same fourteen keys used by Prose to ordered walkthrough instructions, one array
    /// element per displayed step. The number of steps differs by lesson, from three for
    /// "debayer-cfa" up to five for several others, so callers must rely on each array's Length
    /// rather than a fixed count. Some elements embed "\n" to separate a numbered heading from its
    /// body. In "debayer-cfa", each element carries two numbered steps joined by "\n". The visible
    /// numbering ("1 ·", "2.", etc.) is part of the text, so reordering an array without editing
    /// those prefixes leaves them out of sequence.
    /// </summary>
    public static readonly Dictionary<string, string[]> Steps = new()
    {
        ["fourier-pair"] =
        [
            "Start with unit amplitude and zero phase change: the inverse recovers the original image up to floating-point error. Each spectrum location describes a wave, not a star’s position.",
            "Set the selected wave amplitude to zero. Removing the dominant repeating component changes the stripes while retaining other coefficients.",
            "Restore amplitude one, then vary phase. The repeating pattern moves even though that pair’s magnitude is unchanged. Magnitude alone does not tell the whole story.",
            "Reset lab, then compare round-trip error with edited-image change. Keeping the paired components is essential; a small reconstruction error is not evidence that an arbitrary edit improves real data.",
        ],
        ["channel-offset-gain"] =
        [
            "Look for coloured edges around the two invented stars. The green channel is the fixed reference; no automatic measurement runs here.",
            "Choose Red and move Horizontal translation. Positive x shifts its features right; inspect alignment across both stars, not a single attractive edge.",
            "Change Vertical translation separately, then adjust the linear multiplier. A shift moves detail; a gain changes every supported sample and can clip its display.",
            "Use the known-inverse example and compare the red/green and blue/green errors. Residual error remains because two interpolations are not an exact inverse. Real targets do not provide this scene’s known offsets.",
            "Inspect the borders and the reveal divider, then Reset. A smaller common valid region and repeated interpolation are real costs. Judge geometry separately from a physical colour-calibration goal.",
        ],
        ["debayer-cfa"] =
        [
            "1 · Read the sensor: Choose CFA samples. With Show sensor filters on, each site has one filter letter; the coloured dots show only that measured component. Turn filters off to see the same single-channel measurements in gray.\n2 · Find the missing values: Choose Reconstructed. Click a pixel in the enlarged grid or use Pixel X/Y. Inspect component chooses which output component’s source neighbours receive a dot.",
            "3 · Check the pattern: The synthetic sensor pattern is stated above the images. Change Interpret CFA as to a different pattern. The measurements stay the same, but their colour labels become wrong. Restore the matching pattern.\n4 · Compare the estimates: Switch between Bilinear and Nearest measured colour. Compare both error values and the narrow colour stripes, then choose Difference ×4. Missing fine-scale information cannot always be recovered.",
            "5 · Connect to your data: Zoom out to see the full field, then return to a chosen pixel. A real raw image supplies neither this known original scene nor its error score. Establish its CFA metadata before using Debayer; Reset lab restores this experiment.",
        ],
        ["cosmetic-defects"] =
        [
            "1. Observe the original: distinguish isolated defects from the broader stars.",
            "2. Move sensitivity toward the right. More sites pass the detector.",
            "3. Select Difference and show the mask. Check which intact samples changed.",
            "4. Turn off hot or cold detection. Notice the corresponding defects left behind.",
            "5. Reset. In PixInsight, inspect real stars and known defects in the correction map before accepting a correction; more detected sites is not automatically better.",
        ],
        ["lrgb-luminance"] =
        [
            "Compare the soft RGB colour source with the sharper grey L source. Both are invented, aligned scenes; L does not supply new colour measurements.",
            "Move L contribution towards zero, then towards one. The brightness structure changes while the colour source stays fixed.",
            "Reduce Colour contribution. The result approaches grey because the colour differences are reduced, not because the L image acquired colour.",
            "Use the comparison and Difference views, then reset. In real LRGB work, inspect registration, compatible brightness and colour support before accepting a merge.",
        ],
        ["masked-progression"] =
        [
            "1 · See what was already there\nChoose Initial. The cloud is hard to see because its values are small. Choose Next stage several times: the faint structure becomes visible without adding photons.",
            "2 · Set an objective\nChoose Final, then change Target reference brightness. The reference is one known gray value in this invented scene, not the median of every pixel. Compare the star cores as well as the sky.",
            "3 · Compare the route\nKeep the target fixed and compare a small and larger Conceptual iterations count. The evolving blend changes the route and the rest of the tonal curve even though the final reference is the same. The one-step comparison uses its own gamma, matched only at that reference.",
            "4 · Read protection correctly\nInspect Protection used for selected stage. White means more protection in this lesson, so less of the gamma proposal is applied there. This internal teaching weight is not a mask image attached to a real PixInsight view. Reset lab restores the example, stage and comparison divider.",
        ],
        ["mas-spatial-scales"] =
        [
            "Reset starts the nebula-and-stars scene: broad cloud, medium knots, fine texture and stars share one invented field. Compare its dark original with the result. A fixed stretch first makes faint structure visible.",
            "Move Structure scale. This changes the neighbourhood used to separate small residuals from the broad image. It is a blur sigma in this lesson, not a PixInsight Scale separation setting.",
            "Set Contrast recovery to zero, then increase it. Recovery adds signed spatial detail to the stretched image. Too much can draw dark rims or clip bright points; stronger is not always better.",
            "Change Background emphasis, compare Difference and reset. Inspect faint texture as well as stars. Real MAS also needs a representative full-image test; this model does not choose its native parameters.",
        ],
        ["mmt-median-scales"] =
        [
            "Start with Layer 1 and contribution 1. Its bright and dark marks show brightness differences that include both the noise pattern and sharp star/filament detail. Grey means zero contribution, not a black sky.",
            "Move the fine-layer contribution toward 0. Compare the background and star-region errors: a cleaner-looking background can accompany lost real detail. The metrics compare against the known clean synthetic scene.",
            "Choose Layer 2 or Layer 3 and change its contribution. Previous layer contributions remain active. Notice how changing broader structures differs from removing fine fluctuations; the residual also carries the background level.",
            "Select Difference, then Known clean reference. Difference marks modifications, including unwanted ones. The clean reference helps distinguish noise removal from loss of the original scene; real observations do not provide this perfect reference.",
            "Reset the lab. The all-one sum reconstructs the noisy original, not the noise-free truth. In native MMT, inspect useful structure across layers and return diagnostic modes to normal processing before judging a reconstruction.",
        ],
        ["local-spatial-fit"] =
        [
            "1 · Compare the same field\nThe images are already aligned. Start with Uncorrected, then change Exposure background offset: every location receives the same added amount. Exposure signal gain multiplies the original scene instead.",
            "2 · See what a global fit misses\nChoose Global gain + offset and vary Exposure gradient strength. One multiplier and one constant cannot generally match a background that slopes across the frame. The fit can also bias its gain while trying to absorb that slope.",
            "3 · Inspect a spatial correction\nChoose Spatial fit, then Show absolute difference from reference. The clean introductory plane model matches these synthetic variations to rounding precision. This is a deliberately matched mathematical example, not a claim that real local normalization is exact.",
            "4 · Question the reference\nCompare the fitted errors below and slide the before/after divider. Matching a flawed reference can copy its errors into a correction. Real normalization needs registered sources, representative reference quality and correct integration associations. Reset restores the model, display choice, lesson and divider.",
        ],
        ["comet-reference-frames"] =
        [
            "Each exposure is one synthetic image. The nucleus is the comet's small bright centre; the fainter cloud and tail travel with it here. A reference frame supplies the coordinate position to which the other images are shifted.",
            "Play the sequence or step through exposures manually. Stars stay in the same places while the comet moves. Acquisition times are unevenly spaced, so equal frame steps need not mean equal travel distances. Motion speed changes the comet's distance per minute, not playback speed.",
            "Choose Align on stars and enable Show resulting stack. A stack combines the available samples from all six images. The stationary stars reinforce each other, but the comet is spread along its path.",
            "Choose Align on comet nucleus. Each image is shifted to place its nucleus at the chosen reference position. The comet becomes more concentrated while the shifted stars form trails; shifting does not remove stars.",
            "Reset and compare both choices again. A sharp comet among sharp stars needs additional separation and composition decisions. Use the native walkthrough for actual time metadata, nucleus measurement, interpolation and integration checks; this lab does not supply their settings.",
        ],
        ["restoration-psf"] =
        [
            "The left image contains invented stars and a galaxy before blur. The observation spreads each point with a known point spread function (PSF). A PSF describes how a point is distributed over neighbouring pixels.",
            "Change Synthetic blur width. Both stars and galaxy detail become less distinct. More blur does not mean that a stronger correction can always reconstruct the original scene.",
            "Set Classical restoration iterations to zero, then increase it. Richardson–Lucy repeatedly reblurs a nonnegative estimate and updates it to explain the observation. Inspect star cores and galaxy detail together.",
            "Select Simple unsharp contrast. It boosts differences from a local blur, without iteratively checking a PSF forward model. Compare known-truth errors and clipping; sharper-looking structure can still be wrong.",
            "Inspect the difference, try noise or PSF mismatch in Advanced, then reset. Real BlurXTerminator uses a proprietary trained model, not this classical solver. Keep your original and inspect artifacts rather than treating visual sharpness as proof.",
        ],
        ["noise-detail-tradeoff"] =
        [
            "The clean reference contains invented stars, cloud, filament and faint texture. Added noise creates random-looking brightness fluctuations. We know which is which because the lesson generated both; real observations do not provide this perfect reference.",
            "Change Added noise amount while leaving smoothing fixed. The same noise pattern is scaled each time, so compare the same features rather than a new random draw. Faint real texture can resemble the fluctuations.",
            "Move Smoothing strength toward zero, then toward one. A local average reduces rapid variations, including real star peaks and fine structures. Compare background error with star-region error instead of judging smoothness alone.",
            "Inspect Removed difference: grey means no change; bright and dark marks show what was removed in either direction. A recognizable star or filament there means some real signal changed. Use the before/after divider for noisy versus processed samples.",
            "Set noise to zero and observe that smoothing still changes real detail, then Reset. For NoiseXTerminator, inspect actual faint structure and differences using its own documented controls. This classical filter does not predict the trained model or supply native settings.",
        ],
        ["star-layer-separation"] =
        [
            "1 · Look at all four products\nThe original and recombined pictures agree at the initial gains. That is only an accounting identity: whatever went into the estimated star layer was subtracted from the starless layer. Look for stars or missing nebular detail in the layers themselves.",
            "2 · Miss a faint star\nRaise Peak excess threshold. A peak must rise above its local background by this amount to seed a mask. Faint stars can stay behind, while a bright compact nebular knot can still be selected. This number is not a neural-model confidence.",
            "3 · Inspect a halo\nKeep the threshold fixed and reduce Extraction-mask reach. Less of each star’s surrounding light is assigned to the star layer. Increase reach again and compare the remaining halos with lost nearby diffuse detail.",
            "4 · Read the extraction weight\nWhite in the weight image below means more of the background-subtracted sample is assigned to the star layer; black means none. Feather changes the edge taper. This extraction weight is not a protection mask attached to a native image.",
            "5 · Recombine responsibly\nCompare the two truth-error regions below, then move the reveal divider. A cleaner-looking starless field can lose real structure. Reset restores the scene, hidden Advanced gains, guide and divider. Separate processing is useful only when the layers and later combination remain suitable for the intended result.",
        ],
        ["protected-denoise-blend"] =
        [
            "1 · Compare the same faint detail\nThe narrow bright line is a real part of this invented scene. At Applied amount zero the output is exactly the noisy input. Increase Amount and compare the filament and background separately.",
            "2 · Keep detail and noise together\nSelect Faint filament, then vary Local protection strength. More protection retains the original samples near that line. It cannot keep only the detail while discarding the noise at the same locations.",
            "3 · Check where the change goes\nTry Entire field or No protected region. With full protection of the Entire field, nothing changes even at full Amount. Inspect absolute change shows where processing acted, not whether its result is more truthful.",
            "4 · Inspect what a smoother picture hides\nRead the separate background and filament errors below, then use the comparison divider. This scene has a known clean reference for teaching; real observations do not. Reset restores the example, first step and divider.",
        ],
    };

    /// <summary>
    /// Adds optional opening paragraphs for only two lessons, each given as a two-element array. In
    /// both shown pairs, the first string is the plainer wording and the second restates the lesson
    /// in more technical terms. Any lesson key missing here has no entry, so a caller has to test
    /// for presence, for example with TryGetValue, rather than index directly.
    /// </summary>
    public static readonly Dictionary<string, string[]> TrackIntroductions = new()
    {
        ["debayer-cfa"] =
        [
            "A colour-filter array (CFA) lets each sensor pixel measure just red, green or blue. The introductory scene contains stars, a cloud and narrow colour stripes. Reconstruction keeps one measured component and estimates the other two from neighbouring sites. Try a wrong pattern, then compare two ways of filling the gaps.",
            "The ground truth is known only because this scene is invented. A fixed 2×2 filter lattice samples one RGB component per site. Compare a normalized local bilinear stencil with a nearest-component copy, inspect their source weights, and distinguish interpolation error from a wrong CFA interpretation.",
        ],
        ["masked-progression"] =
        [
            "The same faint cloud and stars are present in both images. Repeated brightening reveals them while an evolving protection weight reduces each step’s effect on bright samples. No new light is collected.",
            "Compare a scalar gamma proposal blended with an evolving protection weight against an unmasked one-step gamma. A known synthetic reference sets the schedule; the whole image median is not the target estimator.",
        ],
    };
}
