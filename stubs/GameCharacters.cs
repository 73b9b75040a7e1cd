// Stand-in for the game's characters (SSSGame): the character and its spawn, the player's survival
// water, equipment with equip point [0], the interaction agent that aims at what the player faces
// and runs the interaction in its most urgent slot on the interact key, and the player's drive.
using System;
using System.Collections.Generic;
using System.Linq;
using SandSailorStudio.Inventory;
using Stubs;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SSSGame
{
    public class Character : MonoBehaviour
    {
        public bool Player;
        public int LocalAuthorityMask = 1;

        public bool IsPlayer() => Player;
        public int GetLocalAuthorityMask() => LocalAuthorityMask;

        /// <summary>Called by the game when the character enters the world.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Spawned() => Game.Say($"{name} spawned");
    }

    public class VAttr : Il2CppSystem.Object
    {
        public float value;
        public float max = 100f;
        public float GetValue() => value;
        public float GetNormalizedValue() => value / max;
    }

    public class PlayerSurvival : Il2CppSystem.Object
    {
        public VAttr _waterVAttr = new() { value = 50f };
        public float GetNormalizedWater() => _waterVAttr.GetNormalizedValue();
    }

    public class PlayerCharacter : Character
    {
        public PlayerSurvival Survival = new();
        public PlayerSurvival GetPlayerSurvival() => Survival;
    }

    public class EquipPoint : Il2CppSystem.Object
    {
        public EquipmentItem _item;
    }

    public class EquipmentManager : Il2CppSystem.Object
    {
        public static EquipmentManager Local;
        public Il2CppSystem.Collections.Generic.List<EquipPoint> equipPoints = new() { new EquipPoint() };
        /// <summary>Frames an equip takes; a negative value never lands.</summary>
        public int EquipFrames = 12;
    }

    public interface IInteractionAgent
    {
        enum InteractorState { None, Interacting }

        IntPtr Pointer { get; }
        T TryCast<T>() where T : class;
    }

    /// <summary>
    /// Aims at what the player faces, touches its interactions, and on the interact key begins the
    /// interaction in the most urgent slot; the key's release cancels it.
    /// </summary>
    public class PlayerInteractionAgent : MonoBehaviour, IInteractionAgent
    {
        private readonly EquipmentManager _equipment = new();
        private Interaction _running;
        private GameObject _focus;

        public Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Collections.Generic.List<InteractionSession>> _sessionsPools = new();
        public Il2CppSystem.Collections.Generic.List<InteractionSession> _sessionsClearPendingList = new();

        public IInteractionAgent.InteractorState State =>
            _running != null && _running.SessionRunning ? IInteractionAgent.InteractorState.Interacting : IInteractionAgent.InteractorState.None;

        public EquipmentManager GetEquipmentManager() => _equipment;

        public static PlayerInteractionAgent Local;

        private void Awake()
        {
            Local = this;
            EquipmentManager.Local = _equipment;
            Game.Interact.started += OnInteract;
            Game.Interact.canceled += OnRelease;
        }

        /// <summary>The game's check that the player can reach the target.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool TryMatchTarget(Interaction target) => target != null && target.Reachable;

        /// <summary>
        /// Turns to face <paramref name="target"/>: the old focus is released, its work ends with no
        /// cancel callback and the prompt clears; the new one is touched.
        /// </summary>
        public void Face(GameObject target)
        {
            if (_focus != null)
            {
                foreach (var i in _focus.GetComponents<Interaction>()) { i._OnPickableTouch(this, false); i.Abandon(); }
                InteractWidget.Instance?.Show(null);
            }
            _focus = target;
            if (target == null) return;
            transform.position = target.transform.position;
            foreach (var i in target.GetComponents<Interaction>()) i._OnPickableTouch(this, true);
        }

        public GameObject Focus => _focus;

        /// <summary>The interactions of <paramref name="target"/> that a key reaches, most urgent slot first; IGNORE is never used.</summary>
        public List<Interaction> Usable(GameObject target) => target.GetComponents<Interaction>()
            .Where(i => i.isActiveAndEnabled && i.order != InteractionOrder.IGNORE).OrderBy(i => i.order).ToList();

        public Interaction Urgent() => _focus == null ? null : Usable(_focus).FirstOrDefault();

        public InteractionSession Pooled(string kind, Func<InteractionSession> make)
        {
            if (!_sessionsPools.TryGetValue(kind, out var list)) _sessionsPools[kind] = list = new();
            if (list.Count == 0) list.Add(make());
            list[0].Agent = this;
            return list[0];
        }

        /// <summary>
        /// A press runs the most urgent interaction; where a pickup of the focused object waits for
        /// a hold, the hold runs it and a shorter press runs the most urgent other one on the release.
        /// </summary>
        private void OnInteract(InputAction.CallbackContext ctx)
        {
            if (Cursor.visible || _focus == null) return;
            _running = Urgent();
            _hold = Usable(_focus).OfType<MultiInteractionProxy>().FirstOrDefault(p => p.UsesHold(this));
            if (_hold == null) _running?.Press(this, ctx);
            else _holdFrom = Time.frameCount;
        }

        private void OnRelease(InputAction.CallbackContext ctx)
        {
            if (_hold == null)
            {
                _running?.Release(this, ctx);
                return;
            }
            if (_running != _hold) _running?.Press(this, ctx);
            else Game.Say("the pick-up-everything hold was let go too soon");
            _hold = null;
        }

        private MultiInteractionProxy _hold;
        private int _holdFrom;
        public const int HoldFrames = 30;

        private void Update()
        {
            Game.Interact.Poll();
            if (_hold != null && Time.frameCount - _holdFrom >= HoldFrames)
            {
                _hold.PickUpAll();
                _hold = null;
                _running = null;
            }
            foreach (var i in World.Objects.ToList().SelectMany(o => o.GetComponents<Interaction>()).ToList()) i.GameTick(this);
        }
    }

    public enum InteractionOrder { PRIMARY, SECONDARY, TERTIARY, IGNORE }

    public enum InteractionSessionState { Running, Completed, Aborted }

    public class InteractionSession : Il2CppSystem.Object
    {
        public IInteractionAgent Agent { get; set; }
        public Interaction Interaction { get; set; }
        public bool _touched;

        /// <summary>The agent takes hold of the session again.</summary>
        public void Touch() => _touched = true;
    }
}

namespace SSSGame.Controllers
{
    public class CharacterMovement : Il2CppSystem.Object
    {
        public bool IsSwimming { get; set; }
    }

    /// <summary>Reads W/A/S/D into _direction each frame, then moves the character by it.</summary>
    public class PlayerDrive : MonoBehaviour
    {
        public const float Speed = 3f;
        /// <summary>Water lies beyond this forward distance.</summary>
        public const float WaterFrom = 40f;

        public Vector2 _direction;
        public PlayerInteractionAgent _playerInteractionAgent;
        public CharacterMovement _characterMovement = new();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ReadInput()
        {
            var x = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            var y = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            _direction = new Vector2(x, y);
        }

        private void Update()
        {
            ReadInput();
            transform.position += new Vector3(_direction.x, 0, _direction.y) * (Speed * Time.deltaTime);
            _characterMovement.IsSwimming = transform.position.z >= WaterFrom;
        }
    }
}
