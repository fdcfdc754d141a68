/*
 * Abstract description of how a surface is coloured: key, timestamp and tint strings, plus a
 * self-illumination factor fixed at construction. Subclasses build the Unity Material. Every
 * SELF_ILLUM constant here is 0.
 */
using UnityEngine;

namespace DbScene
{
    public abstract class MaterialUsageBase
    {
        public const float SELF_ILLUM_WALL = 0.0f;

        public const float SELF_ILLUM_FLOOR = 0.0f;

        public const float SELF_ILLUM_CEILING = 0.0f;

        public const float SELF_ILLUM_STRIP = 0.0f;

        public const float SELF_ILLUM_ORTHO_ITEMSURFACE = 0.0f;

        public const float SELF_ILLUM_ORTHO_WALLSURFACE = 0.0f;

        public const float SELF_ILLUM_NONE = 0.0f;

        private readonly float m_selfIllumination;
        public abstract string MaterialKey { get; }
        public abstract string TimeStamp { get; }
        public abstract string ColorTint { get; }

        public MaterialUsageBase(float selfIllumination)
        {
            m_selfIllumination = selfIllumination;
        }

        public float SelfIllumination
        {
            get { return m_selfIllumination; }
        }

        public abstract Material GetUnityMaterial();


    }
}
