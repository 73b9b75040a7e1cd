using UnityEngine;

namespace AskaEasyKey
{
    /// <summary>
    /// The per-frame work lives in small static classes; this component only starts and ticks them
    /// all, so every feature can still be read on its own.
    /// </summary>
    public class EasyKeyTool : MonoBehaviour
    {
        private void Start()
        {
            // Runs whether or not the master switch is on, once when this component starts.
            AutoMove.OnLocalPlayerSpawned();
            PickupSlots.OnLocalPlayerSpawned();
        }

        private void Update()
        {
            // Ticked even while the rest of the mod is off.
            PickupSlots.Tick();
            if (!EasyKeyConfig.MasterEnabled)
                return;

            // Only the master switch gates these two ticks here. When it is off, both stop
            // together.
            TapToWork.Tick();
            ItemMenu.Tick();
        }
    }
}
