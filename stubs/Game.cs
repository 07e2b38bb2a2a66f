// Stand-in for the game's types that the plug-in patches and calls: not the game itself, only the
// block state that the plug-in reads and writes. The host calls UpdateBlock every frame and Damage
// on every hit; they are kept from inlining so that the plug-in's patches run on every call.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // The game handles the hit here; the stand-in leaves the block state as it is.
    }
}

public class Humanoid : Character
{
    private float m_blockTimer;
    private bool m_blocking;

    // The blocker item that the character carries, null when none.
    public ItemDrop.ItemData m_blocker;

    // The timer is 0 when block is raised and grows by the frame's time while block is held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBlock(bool blockHeld, float dt)
    {
        if (blockHeld)
        {
            m_blockTimer = m_blocking ? m_blockTimer + dt : 0f;
        }

        m_blocking = blockHeld;
    }

    public bool IsBlocking() => m_blocking;

    protected ItemDrop.ItemData GetCurrentBlocker() => m_blocker;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

public class HitData
{
    public bool m_blockable;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
    }
}
