// Stand-in for the game's assembly (assembly_valheim, Valheim): SoftReferenceableAssets.SoftReference,
// the game's handle on an asset that may be loaded on demand (here the asset is always at hand).
using System;

namespace SoftReferenceableAssets
{
    [Serializable]
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public T m_asset;
        [NonSerialized] public int m_loads;

        public SoftReference(T asset) { m_asset = asset; m_loads = 0; }

        public bool IsValid => m_asset != null;
        public T Asset => m_asset;
        public void Load() { m_loads++; }
        public void Release() { if (m_loads > 0) m_loads--; }
        public override string ToString() => m_asset != null ? m_asset.name : "(none)";
    }
}
