// Stand-in for the game's interactions (SSSGame): hold work (harvest, gather and drink, fire,
// build, repair, anvil) with the sessions that the game begins on the interact key, completes a
// quarter second later while the key is down and cancels on its release; the interact prompt; and
// loose items with their single pickup and their pick-up-everything-nearby proxy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SandSailorStudio.Inventory;
using SandSailorStudio.Localization;
using Stubs;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SSSGame
{
    public class Interaction : MonoBehaviour
    {
        private readonly HashSet<IntPtr> _touchedBy = new();
        public InteractionOrder order;
        public bool Reachable = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable() { }

        /// <summary>The agent aims at (true) or away from (false) this pickable.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _OnPickableTouch(IInteractionAgent agent, bool touched)
        {
            if (touched) _touchedBy.Add(agent.Pointer); else _touchedBy.Remove(agent.Pointer);
            var local = PlayerInteractionAgent.Local;
            if (touched && local != null && local.Focus == gameObject) InteractWidget.Instance?.Show(gameObject);
        }

        public bool IsTouchedByAgent(IInteractionAgent agent) => agent != null && _touchedBy.Contains(agent.Pointer);

        internal virtual bool SessionRunning => false;
        internal virtual InteractionSession Session(PlayerInteractionAgent agent) => null;
        internal virtual void Press(PlayerInteractionAgent agent, InputAction.CallbackContext ctx) { }
        internal virtual void Release(PlayerInteractionAgent agent, InputAction.CallbackContext ctx) { }
        internal virtual void GameTick(PlayerInteractionAgent agent) { }
        /// <summary>The agent turned away: the game releases this interaction's session.</summary>
        internal virtual void Abandon() { }
    }

    /// <summary>A target of hold work: so many units of work, done one a pace, with a tool if it names one.</summary>
    public abstract class WorkInteraction : Interaction
    {
        public const int Pace = 30;
        public int Work = 5;
        public ItemInfo Tool;
        private WorkSession _session;

        internal abstract string Kind { get; }
        internal abstract WorkSession MakeSession();
        /// <summary>One unit of work; false when the target is used up.</summary>
        internal abstract bool Hit(WorkSession session);

        internal override InteractionSession Session(PlayerInteractionAgent agent) => agent.Pooled(Kind, MakeSession);
        internal override bool SessionRunning => _session != null && _session.Running && _session.Interaction == this;

        internal override void Press(PlayerInteractionAgent agent, InputAction.CallbackContext ctx)
        {
            _session = (WorkSession)Session(agent);
            if (_session.Interaction != this && _session.Running) _session.Cancel(ctx);
            _session.Interaction = this;
            _session.Touch();
            _session.Begin();
        }

        internal override void Release(PlayerInteractionAgent agent, InputAction.CallbackContext ctx)
        {
            if (_session != null && _session.Interaction == this) _session.Cancel(ctx);
        }

        internal override void GameTick(PlayerInteractionAgent agent)
        {
            if (_session != null && _session.Interaction == this) _session.Tick();
        }

        internal override void Abandon()
        {
            if (_session != null && _session.Interaction == this) _session.GameCancel();
        }
    }

    /// <summary>What every hold-work session does; each kind names its own begin, success and cancel.</summary>
    public abstract class WorkSession : InteractionSession, IInteractionWidgetUser
    {
        private float _successAt = -1;
        private int _equipAt = -1;
        private int _nextHit;
        public EquipmentItem _equippedEquipment;

        internal WorkInteraction Target => (WorkInteraction)Interaction;
        internal abstract void Begin();
        internal abstract void Success();
        internal abstract void Cancel(InputAction.CallbackContext ctx);
        public abstract bool Running { get; }
        protected abstract void SetRunning(bool on);
        protected virtual void Equipped(EquipmentItem item) { }
        internal virtual bool RequiresHold => true;

        protected void GameBegin()
        {
            if (Running) return;
            _equippedEquipment = Target.Tool == null ? null : Inventory.Tool(Target.Tool);
            var agent = Agent.TryCast<PlayerInteractionAgent>();
            if (!agent.TryMatchTarget(Target))
            {
                Game.Say($"{Target.name} can't be reached from here");
                return;
            }
            _successAt = Time.time + 0.25f;
            var manager = EquipmentManager.Local;
            if (_equippedEquipment != null && Game.Hand != _equippedEquipment && manager.EquipFrames >= 0)
            {
                _equipAt = Time.frameCount + manager.EquipFrames;
                Game.Say($"putting the {Game.Hand?.info.name ?? "empty hand"} away for the {_equippedEquipment.info.name}");
            }
        }

        protected void GameSuccess(bool success)
        {
            _successAt = -1;
            if (!success || Running || !_touched) return;
            if (_equippedEquipment != null && Game.Hand != _equippedEquipment) return;
            StartAction();
        }

        private void StartAction()
        {
            SetRunning(true);
            _nextHit = Time.frameCount + WorkInteraction.Pace;
            Game.Say($"{Target.Kind} started at {Target.name}");
        }

        protected internal void GameCancel()
        {
            _successAt = -1;
            _equipAt = -1;
            if (Running)
            {
                SetRunning(false);
                Game.Say($"{Target.Kind} stopped at {Target.name}");
            }
            _touched = false;
        }

        internal virtual void Tick()
        {
            if (_equipAt >= 0 && Time.frameCount >= _equipAt)
            {
                _equipAt = -1;
                EquipmentManager.Local.equipPoints[0]._item = _equippedEquipment;
                Game.Say($"now holding the {_equippedEquipment.info.name}");
                Equipped(_equippedEquipment);
                // The work goes on with the tool in hand unless the player let go of it.
                if (_touched && !Running) StartAction();
            }
            if (_successAt >= 0 && Time.time >= _successAt)
            {
                _successAt = -1;
                if (Game.Interact.IsPressed()) Success();
            }
            if (!Running || Time.frameCount < _nextHit) return;
            _nextHit = Time.frameCount + WorkInteraction.Pace;
            if (Target.Hit(this)) return;
            SetRunning(false);
            _touched = false;
        }

        public abstract void SetupWidget(IInteractionWidgetProvider interactWidget);
        public abstract void RefreshWidgetData(IInteractionWidgetProvider interactWidget);

        internal void Label(IInteractionWidgetProvider provider) => provider.TryCast<InteractWidget>().Label(this, RequiresHold);

        internal static CharacterInventory Inventory => PlayerInteractionAgent.Local.GetComponent<CharacterInventory>();
    }

    public class HarvestInteraction : WorkInteraction
    {
        public Transform matchTargetPos;
        internal override string Kind => "chopping";
        internal override WorkSession MakeSession() => new PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession();

        internal override bool Hit(WorkSession session)
        {
            Work--;
            Game.Say(Work > 0 ? $"chop: {name} takes a hit ({Work} left)" : $"chop: {name} falls");
            return Work > 0;
        }
    }

    public class GatherInteraction : WorkInteraction
    {
        public bool AllowsUseMode { get; set; }
        internal override string Kind => AllowsUseMode ? "drinking" : "gathering";
        internal override WorkSession MakeSession() => new PlayerGatherInteractionConfig.PlayerGatherInteractionSession();

        internal override bool Hit(WorkSession session)
        {
            if (AllowsUseMode)
            {
                var water = PlayerInteractionAgent.Local.GetComponent<PlayerCharacter>().Survival._waterVAttr;
                water.value = Math.Min(water.max, water.value + 10f);
                Game.Say($"drink: water {water.GetNormalizedValue():0.00}");
                return true;
            }
            Work--;
            Game.Say(Work > 0 ? $"gather: picked from {name} ({Work} left)" : $"gather: {name} is bare");
            return Work > 0;
        }
    }

    public class FireInteraction : WorkInteraction
    {
        internal override string Kind => "fire-making";
        internal override WorkSession MakeSession() => new PlayerFireInteractionConfig.PlayerFireInteractionSession();

        internal override bool Hit(WorkSession session)
        {
            Work--;
            Game.Say(Work > 0 ? $"fire: sparks at {name} ({Work} left)" : $"fire: {name} catches");
            return Work > 0;
        }
    }

    public class BuildInteraction : WorkInteraction
    {
        public bool Damaged;
        internal override string Kind => Damaged ? "repairing" : "building";
        internal override WorkSession MakeSession() => Damaged
            ? new PlayerRepairInteractionConfig.PlayerRepairInteractionSession()
            : new PlayerBuildInteractionConfig.PlayerBuildInteractionSession();

        internal override bool Hit(WorkSession session)
        {
            Work--;
            var done = Damaged ? "is whole" : "is built";
            Game.Say(Work > 0 ? $"{(Damaged ? "repair" : "build")}: {name} ({Work} left)" : $"{(Damaged ? "repair" : "build")}: {name} {done}");
            return Work > 0;
        }
    }

    public class PlayerHarvestInteractionConfig : ScriptableObject
    {
        public class PlayerHarvestInteractionSession : WorkSession
        {
            public string _startedAction;
            public override bool Running => !string.IsNullOrEmpty(_startedAction);
            protected override void SetRunning(bool on) => _startedAction = on ? "Chop" : null;
            internal override void Begin() => _BeginHarvest();
            internal override void Success() => _OnMatchTarget(true);
            internal override void Cancel(InputAction.CallbackContext ctx) => _OnPlayerAbort(ctx);
            protected override void Equipped(EquipmentItem item) => _OnItemEquipped(item);

            [MethodImpl(MethodImplOptions.NoInlining)] public override void SetupWidget(IInteractionWidgetProvider interactWidget) => Label(interactWidget);
            [MethodImpl(MethodImplOptions.NoInlining)] public override void RefreshWidgetData(IInteractionWidgetProvider interactWidget) => Label(interactWidget);
            [MethodImpl(MethodImplOptions.NoInlining)] public void _BeginHarvest() => GameBegin();
            [MethodImpl(MethodImplOptions.NoInlining)] public void _OnMatchTarget(bool success) => GameSuccess(success);
            [MethodImpl(MethodImplOptions.NoInlining)] public void _OnPlayerAbort(InputAction.CallbackContext obj) => GameCancel();
            [MethodImpl(MethodImplOptions.NoInlining)] public void _OnItemEquipped(EquipmentItem obj) { }
        }
    }

    public class PlayerGatherInteractionConfig : ScriptableObject
    {
        public class PlayerGatherInteractionSession : WorkSession
        {
            public enum GatherMode { Gather, Drink }

            public string _actionStarted;
            public GatherMode _gatherMode;
            public GatherInteraction GatherInteraction => Interaction as GatherInteraction;
            public override bool Running => !string.IsNullOrEmpty(_actionStarted);
            protected override void SetRunning(bool on) => _actionStarted = on ? _gatherMode.ToString() : null;

            internal override void Begin()
            {
                _gatherMode = GatherInteraction.AllowsUseMode ? GatherMode.Drink : GatherMode.Gather;
                if (GatherInteraction.AllowsUseMode) BeginUseModeGather(); else BeginGather();
            }

            internal override void Success() => OnEnd(true);
            internal override void Cancel(InputAction.CallbackContext ctx) => OnGatherCanceled(ctx);

            [MethodImpl(MethodImplOptions.NoInlining)] public override void SetupWidget(IInteractionWidgetProvider interactWidget) => Label(interactWidget);
            [MethodImpl(MethodImplOptions.NoInlining)] public override void RefreshWidgetData(IInteractionWidgetProvider interactWidget) => Label(interactWidget);
            [MethodImpl(MethodImplOptions.NoInlining)] public void BeginGather() => GameBegin();
            [MethodImpl(MethodImplOptions.NoInlining)] public void BeginUseModeGather() => GameBegin();
            [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnd(bool success) => GameSuccess(success);
            [MethodImpl(MethodImplOptions.NoInlining)] public void OnGatherCanceled(InputAction.CallbackContext obj) => GameCancel();
        }
    }

    public class PlayerFireInteractionConfig : ScriptableObject
    {
        public class PlayerFireInteractionSession : WorkSession
        {
            public bool _isInteracting;
            public bool _targetMatched;
            public override bool Running => _isInteracting && _targetMatched;
            protected override void SetRunning(bool on) => _isInteracting = _targetMatched = on;
            internal override void Begin() => OnPlayerBeginFire();
            internal override void Success() => _OnMatchTargetEnd(true);
            internal override void Cancel(InputAction.CallbackContext ctx) => OnFireCanceled(ctx);

            [MethodImpl(MethodImplOptions.NoInlining)] public override void SetupWidget(IInteractionWidgetProvider interactWidget) => Label(interactWidget);
            [MethodImpl(MethodImplOptions.NoInlining)] public override void RefreshWidgetData(IInteractionWidgetProvider interactWidget) => Label(interactWidget);
            [MethodImpl(MethodImplOptions.NoInlining)] public void OnPlayerBeginFire() => GameBegin();
            [MethodImpl(MethodImplOptions.NoInlining)] public void _OnMatchTargetEnd(bool success) => GameSuccess(success);
            [MethodImpl(MethodImplOptions.NoInlining)] public void OnFireCanceled(InputAction.CallbackContext obj) => GameCancel();
        }
    }

    public class PlayerBuildInteractionConfig : ScriptableObject
    {
        public class PlayerBuildInteractionSession : WorkSession
        {
            public bool _actionStarted;
            public override bool Running => _actionStarted;
            protected override void SetRunning(bool on) => _actionStarted = on;
            internal override void Begin() => BeginBuild();
            internal override void Success() => _OnMatchTarget(true);
            internal override void Cancel(InputAction.CallbackContext ctx) => OnBuildCanceled(ctx);

            [MethodImpl(MethodImplOptions.NoInlining)] public override void SetupWidget(IInteractionWidgetProvider interactWidget) => Label(interactWidget);
            [MethodImpl(MethodImplOptions.NoInlining)] public override void RefreshWidgetData(IInteractionWidgetProvider interactWidget) => Label(interactWidget);
            [MethodImpl(MethodImplOptions.NoInlining)] public void BeginBuild() => GameBegin();
            [MethodImpl(MethodImplOptions.NoInlining)] public void _OnMatchTarget(bool success) => GameSuccess(success);
            [MethodImpl(MethodImplOptions.NoInlining)] public void OnBuildCanceled(InputAction.CallbackContext obj) => GameCancel();
        }
    }

    public class PlayerRepairInteractionConfig : ScriptableObject
    {
        public class PlayerRepairInteractionSession : WorkSession
        {
            public bool _actionStarted;
            public override bool Running => _actionStarted;
            protected override void SetRunning(bool on) => _actionStarted = on;
            internal override void Begin() => BeginRepair();
            internal override void Success() => _OnMatchTarget(true);
            internal override void Cancel(InputAction.CallbackContext ctx) => _OnBuildCanceled(ctx);

            [MethodImpl(MethodImplOptions.NoInlining)] public override void SetupWidget(IInteractionWidgetProvider interactWidget) => Label(interactWidget);
            [MethodImpl(MethodImplOptions.NoInlining)] public override void RefreshWidgetData(IInteractionWidgetProvider interactWidget) => Label(interactWidget);
            [MethodImpl(MethodImplOptions.NoInlining)] public void BeginRepair() => GameBegin();
            [MethodImpl(MethodImplOptions.NoInlining)] public void _OnMatchTarget(bool success) => GameSuccess(success);
            [MethodImpl(MethodImplOptions.NoInlining)] public void _OnBuildCanceled(InputAction.CallbackContext obj) => GameCancel();
        }
    }

    public interface IInteractionWidgetProvider
    {
        IntPtr Pointer { get; }
        T TryCast<T>() where T : class;
    }

    public interface IInteractionWidgetUser
    {
        IntPtr Pointer { get; }
        T TryCast<T>() where T : class;
    }

    public class InteractSlot : Il2CppSystem.Object
    {
        public bool _requiresHold;
        public TMP_Text keyText;
    }

    /// <summary>The interact prompt: one row of key labels for the session the player faces.</summary>
    public class InteractWidget : MonoBehaviour, IInteractionWidgetProvider
    {
        public static InteractWidget Instance;
        private WorkSession _shown;
        public Il2CppSystem.Collections.Generic.Dictionary<IInteractionWidgetUser, Il2CppSystem.Collections.Generic.Dictionary<int, ValueTuple<InteractSlot, InteractSlot>>> _interactions = new();

        private void Awake() => Instance = this;

        /// <summary>One label per interaction of the focused object that a key reaches, most urgent first.</summary>
        internal void Show(GameObject focus)
        {
            _interactions.Clear();
            _shown = null;
            if (focus == null) return;
            foreach (var interaction in PlayerInteractionAgent.Local.Usable(focus))
            {
                var session = interaction.Session(PlayerInteractionAgent.Local);
                if (session is WorkSession work)
                {
                    if (!work.Running) work.Interaction = interaction;
                    _shown = work;
                    work.SetupWidget(this);
                }
                else if (session is PlayerMultiInteractionSession multi) Label(multi, multi.usesHoldInput);
                else if (interaction is PickupInteraction) Label(PickupInteraction.Prompt, false);
            }
        }

        internal void Label(IInteractionWidgetUser user, bool hold)
        {
            var slot = new InteractSlot { _requiresHold = hold, keyText = new GameObject("key").AddComponent<TextMeshProUGUI>() };
            var key = $"[{Game.Interact.Key}]";
            slot.keyText.text = hold ? string.Format(LocalizationManager.Instance.Loc("misc.ui_hold_format", false), key) : key;
            _interactions[user] = new() { [_interactions.Count] = (slot, null) };
        }

        private void Update()
        {
            _shown?.RefreshWidgetData(this);
        }

        /// <summary>The labels the player sees.</summary>
        public IEnumerable<string> Prompts() => _interactions.Values.SelectMany(d => d.Values).Select(p => p.Item1.keyText.text);
    }

    public class PlayerMultiInteractionConfig : ScriptableObject
    {
        public bool _usesHoldInput = true;
    }

    public class PlayerMultiInteractionSession : InteractionSession, IInteractionWidgetUser
    {
        public bool usesHoldInput;
    }

    public class NetworkInteractionTable : Il2CppSystem.Object
    {
        /// <summary>The diameter of the pick-up-everything-nearby area, in meters.</summary>
        public float multiInteractionRange = 10f;
        public Il2CppSystem.Collections.Generic.List<Interaction> multiInteractionItems = new();
        public int maxInteractablesCountPerMultiInteraction = 20;
    }

    /// <summary>A loose item's single pickup.</summary>
    public class PickupInteraction : Interaction
    {
        internal static readonly PlayerMultiInteractionSession Prompt = new();
        public ItemInfo Info;

        internal override void Press(PlayerInteractionAgent agent, InputAction.CallbackContext ctx)
        {
            Game.Say(Take() is { } taken ? $"picked up {taken}" : $"no room in the inventory for {gameObject.name}");
        }

        /// <summary>Puts the item in the inventory and takes it off the ground; null when it does not fit.</summary>
        internal string Take()
        {
            var container = WorkSession.Inventory.Container;
            if (container.Room(Info) < 1) return null;
            container.Put(Info, 1);
            Destroy(gameObject);
            gameObject.SetActive(false);
            return gameObject.name;
        }
    }

    /// <summary>A loose item's pick-up-everything-nearby: a press, or a hold where the session uses hold input.</summary>
    public class MultiInteractionProxy : Interaction
    {
        public static PlayerMultiInteractionConfig Config;
        public NetworkInteractionTable _interactionTable;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }

        /// <summary>Fills multiInteractionItems with the pickups within half the range of this item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FindAllInteractionsAround()
        {
            var items = _interactionTable.multiInteractionItems;
            items.Clear();
            var reach = _interactionTable.multiInteractionRange / 2f;
            items.AddRange(World.Objects.Where(o => o.activeInHierarchy).Select(o => o.GetComponent<PickupInteraction>())
                .Where(p => p != null && Vector3.Distance(p.transform.position, transform.position) <= reach)
                .OrderBy(p => Vector3.Distance(p.transform.position, transform.position))
                .Take(_interactionTable.maxInteractablesCountPerMultiInteraction));
        }

        internal override InteractionSession Session(PlayerInteractionAgent agent)
            => agent.Pooled("multi", () => new PlayerMultiInteractionSession { usesHoldInput = Config._usesHoldInput });

        /// <summary>Whether this pickup waits for a hold of the key, as its session says.</summary>
        internal bool UsesHold(PlayerInteractionAgent agent) => ((PlayerMultiInteractionSession)Session(agent)).usesHoldInput;

        internal override void Press(PlayerInteractionAgent agent, InputAction.CallbackContext ctx) => PickUpAll();

        internal void PickUpAll()
        {
            FindAllInteractionsAround();
            var taken = _interactionTable.multiInteractionItems.ToList().Select(p => ((PickupInteraction)p).Take()).Where(n => n != null).ToList();
            Game.Say($"picked up {taken.Count} item(s): {string.Join(", ", taken)}");
        }
    }

    public class HotItem : Il2CppSystem.Object
    {
        /// <summary>The work still to do on each die face.</summary>
        public readonly Dictionary<int, float> Faces = new();

        public bool TryGetPropertyValue(ref int faceId, ref float value)
        {
            if (!Faces.TryGetValue(faceId, out var left)) return false;
            value = left;
            return true;
        }
    }

    public class TroughInteraction : Interaction;

    /// <summary>An anvil with a hot billet on its die: each hit works the face that points up.</summary>
    public class AnvilInteraction : WorkInteraction
    {
        public enum DieRotationAxis { None, X, Y, Z, XZ }

        public const int RotateFrames = 10;
        public DieRotationAxis allowedRotationAxis = DieRotationAxis.X;
        public Transform dieHandleTransform;
        public HotItem _hotItem;
        public Coroutine _rotationRoutine;
        public TroughInteraction troughInteraction;
        private int _turnUntil;

        internal override string Kind => "hammering";
        public bool HasHotIron => _hotItem != null;
        public bool IsConsolidated => _hotItem != null && _hotItem.Faces.Values.All(v => v <= 0f);

        internal override WorkSession MakeSession() => new PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession();

        internal override bool Hit(WorkSession session)
        {
            if (!Game.Interact.IsPressed())
            {
                Game.Say("hammering stops: the interact key is up");
                return false;
            }
            TakeDamage();
            return session.Running;
        }

        /// <summary>The face pointing up: 1024/1025 for the die's up axis, 1026/1027 right, 1028/1029 forward.</summary>
        public int FaceUp()
        {
            float u = dieHandleTransform.up.y, r = dieHandleTransform.right.y, f = dieHandleTransform.forward.y;
            if (Math.Abs(u) > Math.Abs(r) && Math.Abs(u) > Math.Abs(f)) return u > 0 ? 1024 : 1025;
            if (Math.Abs(r) > Math.Abs(f)) return r > 0 ? 1026 : 1027;
            return f > 0 ? 1028 : 1029;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage()
        {
            if (!HasHotIron) return;
            var face = FaceUp();
            if (!_hotItem.Faces.TryGetValue(face, out var left) || left <= 0f)
            {
                Game.Say($"anvil: hit on face {face}, nothing left to work there");
                return;
            }
            _hotItem.Faces[face] = left - 1f;
            Game.Say(left - 1f > 0f ? $"anvil: hit on face {face} ({left - 1f} left)" : $"anvil: face {face} is done{(IsConsolidated ? ", the piece is consolidated" : "")}");
        }

        /// <summary>The game's quarter turn of the die about <paramref name="axis"/>.</summary>
        public void RotateBillet(ref DieRotationAxis axis)
        {
            var die = dieHandleTransform;
            Func<Vector3, Vector3> turn = axis switch
            {
                DieRotationAxis.X => v => new Vector3(v.x, -v.z, v.y),
                DieRotationAxis.Y => v => new Vector3(v.z, v.y, -v.x),
                _ => v => new Vector3(-v.y, v.x, v.z),
            };
            die.up = turn(die.up); die.right = turn(die.right); die.forward = turn(die.forward);
            _rotationRoutine = new Coroutine();
            _turnUntil = Time.frameCount + RotateFrames;
            Game.Say($"anvil: the billet turns about {axis}, face {FaceUp()} is up");
        }

        public void SendToQuenching(IInteractionAgent agent)
        {
            Game.Say("anvil: the piece is quenched in the trough");
            _hotItem = null;
            End();
        }

        public void Finish(IInteractionAgent agent, InteractionSessionState state)
        {
            Game.Say($"anvil: the piece is finished on the anvil ({state}), not quenched");
            End();
        }

        private void End()
        {
            var session = (PlayerAnvilInteractionConfig.PlayerAnvilInteractionSession)Session(PlayerInteractionAgent.Local);
            session._startedAction = null;
            session._touched = false;
        }

        private void Update()
        {
            if (_rotationRoutine != null && Time.frameCount >= _turnUntil) _rotationRoutine = null;
            if (PlayerInteractionAgent.Local?.Focus != gameObject) return;
            if (Input.GetKeyDown(Game.Rotate.Key) && HasHotIron)
            {
                var axis = allowedRotationAxis == DieRotationAxis.XZ ? DieRotationAxis.X : allowedRotationAxis;
                RotateBillet(ref axis);
            }
            if (Input.GetKeyDown(Game.Quench.Key) && IsConsolidated && troughInteraction != null) SendToQuenching(PlayerInteractionAgent.Local);
        }
    }

    public class PlayerAnvilInteractionConfig : ScriptableObject
    {
        public class PlayerAnvilInteractionSession : WorkSession
        {
            public string _startedAction;
            public override bool Running => !string.IsNullOrEmpty(_startedAction);
            protected override void SetRunning(bool on) => _startedAction = on ? "Hammer" : null;
            internal override void Begin() => _BeginHammeringInput();
            internal override void Success() => _OnMatchTarget(true);
            internal override void Cancel(InputAction.CallbackContext ctx) => _AbortHammeringInput(ctx);
            protected override void Equipped(EquipmentItem item) => _OnItemEquipped(item);

            [MethodImpl(MethodImplOptions.NoInlining)] public override void SetupWidget(IInteractionWidgetProvider interactWidget) => Label(interactWidget);
            [MethodImpl(MethodImplOptions.NoInlining)] public override void RefreshWidgetData(IInteractionWidgetProvider interactWidget) => Label(interactWidget);
            [MethodImpl(MethodImplOptions.NoInlining)] public void _BeginHammeringInput() => GameBegin();
            [MethodImpl(MethodImplOptions.NoInlining)] public void _OnMatchTarget(bool success) => GameSuccess(success);
            [MethodImpl(MethodImplOptions.NoInlining)] public void _AbortHammeringInput(InputAction.CallbackContext obj) => GameCancel();
            [MethodImpl(MethodImplOptions.NoInlining)] public void _OnItemEquipped(EquipmentItem obj) { }
        }
    }
}
