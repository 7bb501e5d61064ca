/*
 * Draws a glass-and-frame skin behind a host element by giving its own copy of a shader material
 * the geometry it needs in screen pixels. Style resolution reads the custom properties. It writes
 * the colours straight to the material and stores edge, width and glint values in fields. Push
 * then converts the surface's world rect, the shape source's corner radii and those fields into
 * screen units and writes them. Push runs on geometry changes of the surface, the host and the
 * shape source. While the surface is attached, it also runs on scroller changes in every enclosing
 * ScrollView and on geometry changes of each ancestor of the host.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// A single element inserted into its host and materialed with
    /// 2D/UI/Shaders/GlassPanel. It carries no background or border of its
    /// own; its tones and frame settings are custom properties resolved on
    /// the .gilded_surface class and pushed to the shader, together with the
    /// surface's screen rect and the shape source's corner radii:
    ///   --glass-fill   translucent fill; glass amount = alpha
    ///   --frame-light, --frame-mid, --frame-dark   frame tones
    ///   --frame-left, --frame-top, --frame-right, --frame-bottom   per-edge
    ///                  frame visibility, 0..1, 1 when omitted
    ///   --frame-width  frame width in px
    ///   --frame-glint  glint strength, 0..1
    /// </summary>
    public class GildedSurface : VisualElement
    {
        /// <summary>
        /// Property IDs are looked up once and shared by all instances; the names must match those
        /// the shader declares for the values to reach it.
        /// </summary>
        static readonly int RectId = Shader.PropertyToID("_Rect");
        static readonly int RadiiId = Shader.PropertyToID("_Radii");
        static readonly int EdgesId = Shader.PropertyToID("_Edges");
        static readonly int FrameWidthId = Shader.PropertyToID("_FrameWidth");
        static readonly int KeylineWidthId = Shader.PropertyToID("_KeylineWidth");
        static readonly int CornerReachId = Shader.PropertyToID("_CornerReach");
        static readonly int GlintStrengthId = Shader.PropertyToID("_GlintStrength");
        static readonly int GlintSpacingId = Shader.PropertyToID("_GlintSpacing");
        static readonly int GlintWidthId = Shader.PropertyToID("_GlintWidth");
        static readonly int GlassColorId = Shader.PropertyToID("_GlassColor");
        static readonly int GlassOpacityId = Shader.PropertyToID("_GlassOpacity");
        static readonly int FrameLightId = Shader.PropertyToID("_FrameLight");
        static readonly int FrameMidId = Shader.PropertyToID("_FrameMid");
        static readonly int FrameDarkId = Shader.PropertyToID("_FrameDark");

        static readonly CustomStyleProperty<Color> FillColorProp =
            new CustomStyleProperty<Color>("--glass-fill");
        static readonly CustomStyleProperty<Color> FrameLightProp =
            new CustomStyleProperty<Color>("--frame-light");
        static readonly CustomStyleProperty<Color> FrameMidProp =
            new CustomStyleProperty<Color>("--frame-mid");
        static readonly CustomStyleProperty<Color> FrameDarkProp =
            new CustomStyleProperty<Color>("--frame-dark");
        static readonly CustomStyleProperty<float> EdgeLeftProp =
            new CustomStyleProperty<float>("--frame-left");
        static readonly CustomStyleProperty<float> EdgeTopProp =
            new CustomStyleProperty<float>("--frame-top");
        static readonly CustomStyleProperty<float> EdgeRightProp =
            new CustomStyleProperty<float>("--frame-right");
        static readonly CustomStyleProperty<float> EdgeBottomProp =
            new CustomStyleProperty<float>("--frame-bottom");
        static readonly CustomStyleProperty<float> FrameWidthProp =
            new CustomStyleProperty<float>("--frame-width");
        static readonly CustomStyleProperty<float> GlintProp =
            new CustomStyleProperty<float>("--frame-glint");

        // Pixel constants of the shipped surface; the frame width is the
        // authored --frame-width custom property, defaulting to the shipped
        // five px.
        const float DefaultFrameWidth = 5f;
        const float DefaultGlint = 0.65f;
        /// <summary>
        /// Authored in panel pixels and, like the frame width, multiplied in Push by the vertical
        /// panel-to-screen factor; at a factor of 2, CornerReach 40 becomes 80 screen px.
        /// </summary>
        const float CornerReach = 40f;
        const float GlintSpacing = 240f;
        const float GlintWidth = 36f;

        readonly VisualElement host;
        readonly VisualElement shapeSource;
        readonly Material material;

        /// <summary>
        /// Last values written to the material, compared in Push to skip writes that would change
        /// nothing; hasPushed keeps the first call from matching the zero defaults.
        /// </summary>
        Vector4 pushedRect;
        Vector4 pushedRadii;
        float pushedScale;
        bool hasPushed;
        int pushCount;

        // Per-edge frame visibility, frame width and glint strength, taken
        // from the custom properties.
        Vector4 edges = Vector4.one;
        float frameWidth = DefaultFrameWidth;
        float glint = DefaultGlint;

        /// <summary>
        /// Held as fields so the exact delegate instances that were subscribed can later be
        /// unsubscribed; a fresh lambda would not match on removal.
        /// </summary>
        readonly System.Action<float> onScrolled;
        readonly EventCallback<GeometryChangedEvent> onAncestorLayout;
        /// <summary>
        /// Record exactly which elements were hooked, so detaching unhooks those same elements even
        /// if the hierarchy has changed since.
        /// </summary>
        readonly System.Collections.Generic.List<ScrollView> scrollViews = new System.Collections.Generic.List<ScrollView>();
        readonly System.Collections.Generic.List<VisualElement> layoutAncestors = new System.Collections.Generic.List<VisualElement>();

        public GildedSurface(VisualElement _host, VisualElement _shapeSource = null, int _index = 0)
        {
            host = _host;
            // Without a separate shape source, the host's own corner radii shape the surface.
            shapeSource = _shapeSource ?? _host;

            name = "GildedSurface";
            // The surface is purely visual, so pointer events pass through to the elements beneath
            // it.
            pickingMode = PickingMode.Ignore;
            AddToClassList("gilded_surface");

            Material source = Resources.Load<Material>("2D/UI/Shaders/GlassPanel");
            if (source != null)
            {
                // The loaded material is copied so each surface can hold its own rect and radii;
                // writing to the shared asset would make every surface draw with the last writer's
                // values. If the resource is missing, material stays null, no custom material is
                // set, and both OnStyleResolved and Push return early.
                material = new Material(source);
                style.unityMaterial = new StyleMaterialDefinition(material);
            }

            // Moving or resizing any of these elements can change the surface's screen rect or
            // radii, so each one re-runs Push; the comparison inside Push drops calls that change
            // nothing.
            RegisterCallback<GeometryChangedEvent>(_ => Push());
            RegisterCallback<CustomStyleResolvedEvent>(OnStyleResolved);

            host.RegisterCallback<GeometryChangedEvent>(_ => Push());

            // Avoids a second subscription on the same element when the host also serves as the
            // shape source.
            if (shapeSource != host)
            {
                shapeSource.RegisterCallback<GeometryChangedEvent>(_ => Push());
            }

            onScrolled = _ => Push();
            onAncestorLayout = _ => Push();

            // Scroll and ancestor hooks exist only while attached, since the ancestor chain is
            // known only then and the hooks hold references into the tree.
            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                FollowScrolling();
                FollowLayout();
            });
            RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                StopFollowingScrolling();
                StopFollowingLayout();
            });

            // Goes through hierarchy rather than Add, so the surface lands among the host's
            // physical children and bypasses any contentContainer override. The index is clamped,
            // so asking for 5 in a host with 2 children inserts at 2.
            host.hierarchy.Insert(Mathf.Clamp(_index, 0, host.hierarchy.childCount), this);
        }

        void FollowScrolling()
        {
            // Clearing first keeps a repeated attach from subscribing the same scrollers twice.
            StopFollowingScrolling();

            // Walks every enclosing ScrollView, not just the nearest, since scrolling any of them
            // moves the surface on screen.
            ScrollView ancestor = GetFirstAncestorOfType<ScrollView>();
            while (ancestor != null)
            {
                ancestor.verticalScroller.valueChanged += onScrolled;
                ancestor.horizontalScroller.valueChanged += onScrolled;
                scrollViews.Add(ancestor);
                ancestor = ancestor.GetFirstAncestorOfType<ScrollView>();
            }
        }

        void StopFollowingScrolling()
        {
            foreach (ScrollView scrollView in scrollViews)
            {
                scrollView.verticalScroller.valueChanged -= onScrolled;
                scrollView.horizontalScroller.valueChanged -= onScrolled;
            }
            scrollViews.Clear();
        }

        void FollowLayout()
        {
            StopFollowingLayout();

            // Starts at the host's parent and climbs to the root, so a move or resize of any
            // ancestor re-runs Push.
            VisualElement ancestor = host.hierarchy.parent;
            while (ancestor != null)
            {
                ancestor.RegisterCallback(onAncestorLayout);
                layoutAncestors.Add(ancestor);
                ancestor = ancestor.hierarchy.parent;
            }
        }

        void StopFollowingLayout()
        {
            foreach (VisualElement ancestor in layoutAncestors)
            {
                ancestor.UnregisterCallback(onAncestorLayout);
            }
            layoutAncestors.Clear();
        }

        void OnStyleResolved(CustomStyleResolvedEvent _evt)
        {
            // Without a material there is nothing to write, and edges, width and glint keep their
            // defaults.
            if (material == null)
            {
                return;
            }

            ICustomStyle style = _evt.customStyle;

            if (style.TryGetValue(FillColorProp, out Color fill))
            {
                // The fill's alpha is split off. The colour goes to the shader opaque and in
                // linear space, and the alpha becomes the glass opacity, so a fill with alpha 0.4
                // sets _GlassOpacity to 0.4. An omitted fill leaves both material values as they
                // were.
                Color glass = fill.linear;
                glass.a = 1f;

                material.SetColor(GlassColorId, glass);
                material.SetFloat(GlassOpacityId, fill.a);
            }

            PushColor(style, FrameLightProp, FrameLightId);
            PushColor(style, FrameMidProp, FrameMidId);
            PushColor(style, FrameDarkProp, FrameDarkId);

            // Stored rather than written here, because Push writes them together with the
            // geometry.
            edges = new Vector4(
                Edge(style, EdgeLeftProp),
                Edge(style, EdgeTopProp),
                Edge(style, EdgeRightProp),
                Edge(style, EdgeBottomProp));

            // Negative widths become 0. An omitted property returns to 5 px rather than keeping
            // the previous value.
            frameWidth = style.TryGetValue(FrameWidthProp, out float frame)
                ? Mathf.Max(0f, frame)
                : DefaultFrameWidth;

            // Clamped to 0..1, so 1.3 becomes 1; an omitted property falls back to 0.65.
            glint = style.TryGetValue(GlintProp, out float foldStrength)
                ? Mathf.Clamp01(foldStrength)
                : DefaultGlint;

            // Forced because edges, width and glint are not part of Push's comparison, which would
            // otherwise skip the write when the geometry is unchanged.
            Push(true);
        }

        void PushColor(ICustomStyle _style, CustomStyleProperty<Color> _prop, int _id)
        {
            // The shader reads the tones linear.
            if (_style.TryGetValue(_prop, out Color color))
            {
                // Only an authored tone is written; an omitted one keeps whatever value the
                // material already holds.
                material.SetColor(_id, color.linear);
            }
        }

        /// <summary>
        /// Values outside 0..1 are clamped, so -0.2 hides the edge as 0 and 1.5 draws it as 1.
        /// </summary>
        static float Edge(ICustomStyle _style, CustomStyleProperty<float> _prop)
        {
            // Untouched edges draw: omitting the property equals spelling 1.
            return !_style.TryGetValue(_prop, out float visibility)
                ? 1f
                : Mathf.Clamp01(visibility);
        }

        void Push(bool _force = false)
        {
            pushCount++;

            // Runs on every trigger but writes nothing while detached, while the panel or the
            // surface has empty bounds, or without a material; a later geometry event retries.
            if (material == null || panel == null)
            {
                return;
            }

            Rect panelBounds = panel.visualTree.worldBound;
            if (panelBounds.width <= 0f || panelBounds.height <= 0f)
            {
                return;
            }

            // Panel-to-screen factors per axis. With a 960-wide panel on a 1920-wide screen, scale
            // is 2, so a surface at panel x 100 gets x 200. The vertical factor, Screen.height
            // over the panel height, scales y and height and also every length written below.
            float scale = Screen.width / panelBounds.width;
            float screenHeight = Screen.height / panelBounds.height;

            Rect world = worldBound;
            if (world.width <= 0f || world.height <= 0f)
            {
                return;
            }

            Vector4 rect = new Vector4(
                world.x * scale,
                world.y * screenHeight,
                world.width * scale,
                world.height * screenHeight);

            IResolvedStyle shape = shapeSource.resolvedStyle;
            // Radii come from the shape source's resolved style, not the surface's, and are scaled
            // by the vertical factor only.
            Vector4 radii = new Vector4(
                Px(shape.borderTopLeftRadius),
                Px(shape.borderTopRightRadius),
                Px(shape.borderBottomRightRadius),
                Px(shape.borderBottomLeftRadius)) * screenHeight;

            // Skips the writes when neither the rect, the radii nor the vertical factor changed
            // since the last push, unless the call is forced after a style change.
            if (!_force && hasPushed
                && rect == pushedRect && radii == pushedRadii
                && screenHeight == pushedScale)
            {
                return;
            }

            pushedRect = rect;
            pushedRadii = radii;
            pushedScale = screenHeight;
            hasPushed = true;

            material.SetVector(RectId, rect);
            material.SetVector(RadiiId, radii);
            material.SetVector(EdgesId, edges);
            material.SetFloat(FrameWidthId, frameWidth * screenHeight);
            // The keyline is a quarter of the frame width but never under one screen pixel. A 5 px
            // frame at factor 1 gives 1.25; at factor 0.5 it would be 0.625 and becomes 1.
            material.SetFloat(KeylineWidthId, Mathf.Max(1f, frameWidth * 0.25f * screenHeight));
            material.SetFloat(CornerReachId, CornerReach * screenHeight);
            material.SetFloat(GlintStrengthId, glint);
            material.SetFloat(GlintSpacingId, GlintSpacing * screenHeight);
            material.SetFloat(GlintWidthId, GlintWidth * screenHeight);
        }

        /// <summary>
        /// Resolved radii can be NaN before layout; NaN and negatives both map to 0, so the shader
        /// receives a non-negative radius.
        /// </summary>
        static float Px(float _value)
        {
            return float.IsNaN(_value) || _value < 0 ? 0 : _value;
        }
    }
}
