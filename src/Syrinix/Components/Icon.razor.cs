/*
 * Renders an inline SVG whose inner markup is chosen by matching the Name parameter against a
 * fixed table of keys. BuildRenderTree opens one root element and sets several attributes: a class
 * list built from a fixed prefix plus Class, two attributes from Size, the stroke width, and one
 * linecap value reused twice. It then inserts the markup returned by PathFor as raw content.
 * Parameters are read on every render, so a new Name, Size, Class or Stroke takes effect on the
 * next render.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using UiText = Assets.UiText;

namespace Syrinix.Components;

// Inline-SVG icon set. The component is C#-rendered (a ComponentBase BuildRenderTree
// override); the icon's inner SVG markup is looked up by name.
public class Icon : ComponentBase
{
    /// <summary>Icon name.</summary>
    [Parameter] public string Name { get; set; } = "";

    /// <summary>Pixel size (width == height).</summary>
    [Parameter] public int Size { get; set; } = 18;

    /// <summary>Optional CSS class for sizing/color from the stylesheet.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>Stroke width.</summary>
    [Parameter] public double Stroke { get; set; } = 1.9;

    /// <summary>
    /// Each arm compares with string ==, which is ordinal and case-sensitive. Arms are tried top to
    /// bottom and the first match wins, so a later arm can only match if no earlier key equals the
    /// name. A name that matches no key, including null, falls to the last arm and returns "",
    /// leaving the icon with no inner content.
    /// </summary>
    private static string PathFor(string name) => name switch
    {
        var n when n == UiText.EB() => UiText.VZ(),
        var n when n == UiText.dE() => UiText.Vz(),
        var n when n == UiText.aZ() => UiText.vA(),
        var n when n == UiText.fz() => UiText.va(),
        var n when n == UiText.iq() => UiText.vB(),
        var n when n == UiText.JT() => UiText.vb(),
        var n when n == UiText.HR() => UiText.vC(),
        var n when n == UiText.Ch() => UiText.vc(),
        var n when n == UiText.cS() => UiText.vD(),
        var n when n == UiText.KI() => UiText.vd(),
        var n when n == UiText.fh() => UiText.vE(),
        var n when n == UiText.ce() => UiText.ve(),
        var n when n == UiText.hz() => UiText.vF(),
        var n when n == UiText.VV() => UiText.vf(),
        var n when n == UiText.eR() => UiText.vG(),
        var n when n == UiText.@if() => UiText.vg(),
        var n when n == UiText.Iy() => UiText.vH(),
        var n when n == UiText.hk() => UiText.vh(),
        var n when n == UiText.em() => UiText.vI(),
        var n when n == UiText.by() => UiText.vi(),
        var n when n == UiText.cF() => UiText.vJ(),
        var n when n == UiText.cE() => UiText.vj(),
        var n when n == UiText.CJ() => UiText.vK(),
        var n when n == UiText.Kp() => UiText.vk(),
        var n when n == UiText.Lu() => UiText.vL(),
        var n when n == UiText.LT() => UiText.vl(),
        var n when n == UiText.Cn() => UiText.vM(),
        var n when n == UiText.Vt() => UiText.vm(),
        var n when n == UiText.JA() => UiText.vN(),
        var n when n == UiText.dc() => UiText.vn(),
        var n when n == UiText.CP() => UiText.vO(),
        var n when n == UiText.JZ() => UiText.vo(),
        var n when n == UiText.Cf() => UiText.vP(),
        var n when n == UiText.CS() => UiText.vp(),
        var n when n == UiText.CX() => UiText.vQ(),
        var n when n == UiText.Cz() => UiText.vq(),
        var n when n == UiText.CZ() => UiText.vR(),
        var n when n == UiText.iD() => UiText.vr(),
        var n when n == UiText.HK() => UiText.vS(),
        var n when n == UiText.gc() => UiText.vs(),
        var n when n == UiText.gf() => UiText.vT(),
        var n when n == UiText.dQ() => UiText.vt(),
        var n when n == UiText.Ke() => UiText.vU(),
        var n when n == UiText.iZ() => UiText.vu(),
        var n when n == UiText.Vw() => UiText.vV(),
        var n when n == UiText.iY() => UiText.vv(),
        var n when n == UiText.ge() => UiText.vW(),
        var n when n == UiText.VT() => UiText.vw(),
        var n when n == UiText.RR() => UiText.vX(),
        var n when n == UiText.FA() => UiText.vx(),
        var n when n == UiText.VX() => UiText.vY(),
        var n when n == UiText.Vv() => UiText.vy(),
        var n when n == UiText.bA() => UiText.vZ(),
        var n when n == UiText.Ck() => UiText.vz(),
        var n when n == UiText.Ds() => UiText.WA(),
        var n when n == UiText.Vx() => UiText.Wa(),
        var n when n == UiText.VY() => UiText.WB(),
        var n when n == UiText.Vy() => UiText.Wb(),
        var n when n == UiText.VU() => UiText.WC(),
        var n when n == UiText.aT() => UiText.Wc(),
        var n when n == UiText.Ee() => UiText.WD(),
        var n when n == UiText.Dc() => UiText.Wd(),
        var n when n == UiText.gH() => UiText.WE(),
        var n when n == UiText.Cu() => UiText.We(),
        var n when n == UiText.Df() => UiText.WF(),
        var n when n == UiText.RS() => UiText.Wf(),
        var n when n == UiText.VS() => UiText.WG(),
        var n when n == UiText.DH() => UiText.Wg(),
        var n when n == UiText.Di() => UiText.WH(),
        var n when n == UiText.Db() => UiText.Wh(),
        var n when n == UiText.Rr() => UiText.WI(),
        var n when n == UiText.VW() => UiText.Wi(),
        var n when n == UiText.Cq() => UiText.WJ(),
        var n when n == UiText.tQ() => UiText.Wj(),
        var n when n == UiText.Vs() => UiText.WK(),
        var n when n == UiText.Vu() => UiText.Wk(),
        var n when n == UiText.Oy() => UiText.WL(),
        _                            => "",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Size is read once into a local and written to two attributes, so both always get the
        // same number.
        var size = Size;
        // The linecap value is fetched once and reused for two attributes.
        var linecap = UiText.kG();

        builder.OpenElement(0, UiText.Ku());
        // Class is appended directly after the fixed prefix. A null Class adds nothing, because
        // string concatenation treats null as empty.
        builder.AddAttribute(1, UiText.br(), UiText.Wl() + Class);
        builder.AddAttribute(2, UiText.VA(), size);
        builder.AddAttribute(3, UiText.Va(), size);
        builder.AddAttribute(4, UiText.Kv(), UiText.WM());
        builder.AddAttribute(5, UiText.kA(), UiText.ka());
        builder.AddAttribute(6, UiText.kB(), UiText.Wm());
        // Invariant culture keeps the decimal point as '.', so 1.9 stays "1.9" rather than "1,9"
        // under a comma-decimal culture, which SVG number parsing would not accept.
        builder.AddAttribute(7, UiText.kc(), Stroke.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(8, UiText.kf(), linecap);
        builder.AddAttribute(9, UiText.WN(), linecap);
        // Wrapping the result in MarkupString inserts it as raw markup without HTML encoding. An
        // unmatched name therefore produces an empty element.
        builder.AddContent(10, new MarkupString(PathFor(Name)));
        builder.CloseElement();
    }
}
