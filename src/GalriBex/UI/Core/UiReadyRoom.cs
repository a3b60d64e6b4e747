/*
 * Holds the ready room's flags and works out from them the current step, the status line and
 * whether the room should be shown. It also tracks one confirmation round trip by comparing an
 * expected value with a later committed one. A third class turns raw per-frame button states into
 * completed row clicks. Begin must run before Observe can change anything, and PanelPressCapture
 * finds press edges by comparing each Update with the button states of the previous call.
 */
#nullable enable
namespace GalriBex.UI.Core
{
/// <summary>Pure Ready Room state.</summary>
public sealed class ReadyRoomState
{
    public bool Enabled;
    public bool Relevant;
    public bool Live;
    public bool Onboarding;
    public bool Confirmed;
    public bool HasTeam;
    public bool HasKit;
    public string Reason = "";
    public bool Ready;
    public bool Pending;
    public bool Approval;
    public bool Countdown;
    public bool Deploying;
    public bool CanDeploy;
    public bool RecoveryRequired;

    /// <summary>
    /// Team comes before kit, and Ready needs both HasTeam and HasKit.
    /// </summary>
    public ReadyRoomStep Step => HasTeam ? (HasKit ? ReadyRoomStep.Ready : ReadyRoomStep.Kit) : ReadyRoomStep.Team;
    /// <summary>
    /// alreadyOpen is not read: the result comes only from the flags, and needs enabled,
    /// unconfirmed, live and at least one of onboarding, countdown or deploying.
    /// </summary>
    public bool ShouldPresent(bool alreadyOpen)
    { return Enabled && !Confirmed && Live && (Onboarding || Countdown || Deploying); }

    public string Status
    {
        get
        {
            // Checks run in priority order and the first match wins: with Approval and Pending
            // both set the text is "Waiting for approval".
            if (Approval) return "Waiting for approval";
            if (Pending) return "Waiting for host confirmation";
            if (Countdown) return "Deployment countdown";
            if (Deploying) return "Deployment in progress";
            if (RecoveryRequired) return "Deployment blocked: " + Reason;
            if (Ready && !Live) return "Waiting for host";
            // Only a live player with a kit who cannot deploy gets the "blocked" prefix; otherwise
            // Reason is shown as is, and it is empty by default.
            return Live && !CanDeploy && HasKit ? "Deployment blocked: " + Reason : Reason;
        }
    }
}

public sealed class ReadyRoomConfirmation
{
    private string? _expected;
    public ConfirmationState State { get; private set; }

    public void Begin(string? expected, bool sent)
    {
        _expected = expected;
        // A send that failed goes straight to Failed, and Observe ignores every state except
        // Pending.
        State = sent ? ConfirmationState.Pending : ConfirmationState.Failed;
    }

    public void Observe(string? committed, bool pending)
    {
        if (State != ConfirmationState.Pending)
        {
            return;
        }

        if (pending)
        {
            return;
        }

        // Ordinal string equality decides, and two nulls count as equal; the result then holds
        // until Begin or Reset.
        State = committed == _expected ? ConfirmationState.Confirmed : ConfirmationState.Failed;
    }

    public void Reset()
    {
        _expected = null;
        State = ConfirmationState.None;
    }
}

/// <summary>Tracks pointer down/up edges for modal-panel row clicks.
///
/// A stable hit id exposed by the active panel supplies the matching
/// release target. Captures are opened only after both buttons have
/// been observed inactive once, so a press which preceded the panel is
/// never completed by its eventual release.</summary>
public sealed class PanelPressCapture
{
    private bool _left;
    private bool _right;
    private bool _armed;
    private int _owner = -1;
    private int _target = -1;
    private int _generation;

    public int Owner => _owner;
    public int Target => _target;

    public void Cancel()
    {
        _owner = _target = -1;
        _armed = false;
    }

    /// <summary>
    /// Returns the captured target on the frame the owning button (0 left, 1 right) is released
    /// over that same target, and -1 on every other frame.
    /// </summary>
    public int Update(bool left, bool right, int leftTarget, int rightTarget, int generation, bool enabled)
    {
        // Edges and the stored button states are updated before any early return, so the next call
        // always compares against this frame.
        bool leftDown = left && !_left, rightDown = right && !_right;
        _left = left;
        _right = right;
        // Disabling or a new generation drops the capture and forces re-arming.
        if (!enabled || generation != _generation) { Cancel(); _generation = generation; return -1; }
        if (!_armed) { if (!left && !right) _armed = true; return -1; }
        if (_owner >= 0)
        {
            bool still = _owner == 0 ? left : right;
            int hit = _owner == 0 ? leftTarget : rightTarget;
            // Moving off the target while holding cancels the click.
            if (hit != _target) { Cancel(); return -1; }
            if (still) return -1;
            int result = _target;
            Cancel();
            // Re-arms at once only if both buttons are up; otherwise it waits for a frame with
            // both released.
            _armed = !left && !right;
            return result;
        }
        if (leftDown || rightDown)
        {
            // If both buttons go down in the same frame, left wins.
            _owner = leftDown ? 0 : 1;
            _target = leftDown ? leftTarget : rightTarget;
            // A negative target means nothing was hit, so the capture is dropped.
            if (_target < 0) Cancel();
        }
        return -1;
    }
}
}
