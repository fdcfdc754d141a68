using UnityEngine;

namespace DbScene
{
    /// <summary>
    /// What remains of a built level once its DbLevel is disposed: the level's GameObject, its bounds
    /// and where the walking person starts (the plan camera position is only passed in).
    /// </summary>
    public class CreatedLevel
    {
        private Transform m_mainTransform;

        public CreatedLevel(Transform mainTransform, Bounds bounds, Vector2 cameraPosition, short cameraRotation, Vector3 personPosition)
        {
            m_mainTransform = mainTransform;
            TheBounds = bounds;
            CameraRotation = cameraRotation;
            PersonPosition = personPosition;
        }

        public Bounds TheBounds { get; private set; }

        /// <summary>Rotation about Y in degrees.</summary>
        public short CameraRotation { get; private set; }

        /// <summary>The camera position on the floor of its zone.</summary>
        public Vector3 PersonPosition { get; private set; }

        /// <summary>Shows or hides the whole level.</summary>
        public void SetActive(bool active)
        {
            if (m_mainTransform != null)
                m_mainTransform.gameObject.SetActive(active);
        }

        /// <summary>Destroys the level's GameObjects.</summary>
        public void Destroy()
        {
            if (m_mainTransform != null)
                Object.Destroy(m_mainTransform.gameObject);
            m_mainTransform = null;
        }
    }
}
