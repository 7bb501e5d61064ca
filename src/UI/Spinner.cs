/*
 * Rotates itself continuously while on a panel. It starts from 0 degrees on attach, and on detach
 * it stops and snaps back to 0 degrees.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class Spinner : VisualElement
    {
        /// <summary>
        /// Degrees per second, converted assuming a 10 ms tick.
        /// </summary>
        public float rotationPerSecond = 360f;

        float angle;
        IVisualElementScheduledItem scheduleItem;

        void OnAttachToPanel(AttachToPanelEvent evt) => Start();
        void OnDetachFromPanel(DetachFromPanelEvent evt) => Stop();

        public void Start()
        {
            // Stopping first means a repeated Start never leaves two jobs rotating the element.
            Stop();

            angle = 0f;
            scheduleItem = schedule.Execute(Tick).Every(10);
        }

        public void Stop()
        {
            scheduleItem?.Pause();
            scheduleItem = null;
            style.rotate = new Rotate(new Angle(0f, AngleUnit.Degree));
        }

        void Tick()
        {
            // Each tick adds rotationPerSecond * 0.01 degrees, e.g. 360 gives 3.6 degrees per
            // tick. Repeat wraps the angle into 0..360.
            angle = Mathf.Repeat(angle + rotationPerSecond * 0.01f, 360f); // 10 ms per tick
            style.rotate = new Rotate(new Angle(angle, AngleUnit.Degree));
        }

        public Spinner()
        {
            VisualTreeAsset uxml = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Spinner/Spinner");
            uxml.CloneTree(this);

            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }
    }
}
