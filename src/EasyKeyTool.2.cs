/*
 * Starts auto-move when spawned, then ticks tap-to-work and the item menu every frame.
 */
using UnityEngine;

namespace AskaEasyKey.Older;

// Runs the mod's per-frame features.
public class EasyKeyTool : MonoBehaviour
{
    void Start()
    {
        AutoMove.OnLocalPlayerSpawned();
    }

    void Update()
    {
        TapToWork.Tick();
        ItemMenu.Tick();
    }
}
