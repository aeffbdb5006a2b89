// Stand-in for the game's player network code: what one game does to another player's avatar
// (hurt, heal, move, revive, tumble) goes by RPC to the game that owns it, as the game's RPCs do,
// and each game shares its own avatar's position, health and death with the others.
using Photon.Pun;
using UnityEngine;

public partial class PlayerAvatar
{
    /// <summary>Someone else's avatar in a shared room: what is done to it is done by its owner.</summary>
    internal bool Remote => !isLocal && photonView != null && SemiFunc.IsMultiplayer();

    // Every game moves the avatar (so a check right after sees him there); its owner says so.
    private bool RoomSpawn(Vector3 at, Quaternion turn, bool first)
    {
        if (!Remote) return false;
        photonView.RPC(nameof(SpawnRPC), RpcTarget.All, at.x, at.y, at.z, turn.x, turn.y, turn.z, turn.w, first);
        return true;
    }

    private void SpawnRPC(float x, float y, float z, float qx, float qy, float qz, float qw, bool first)
    {
        var share = GetComponent<AvatarShare>();
        if (share != null) share.Moves++;
        var at = new Vector3(x, y, z);
        if (photonView.IsMine) { Spawn(at, new Quaternion(qx, qy, qz, qw), first); return; }
        transform.SetPositionAndRotation(at, new Quaternion(qx, qy, qz, qw));
        GameWorld.Say($"{name} (uzak) taşındı: {at}");
    }

    private bool RoomRevive(bool byTruck)
    {
        if (!Remote) return false;
        photonView.RPC(nameof(ReviveRPC), RpcTarget.All, byTruck);
        return true;
    }

    private void ReviveRPC(bool byTruck) { if (photonView.IsMine) Revive(byTruck); }

    /// <summary>The owner's word on his avatar, as it arrives a few times a second.</summary>
    internal void Mirror(Vector3 at, int health, int max, bool dead)
    {
        if (transform.position != at)
        {
            transform.position = at;
            GameWorld.Say($"{name} (uzak) konumu: {at}", true);
        }
        if (playerHealth.Health != health || playerHealth.MaxHealth != max)
        {
            playerHealth.Mirror(health, max);
            GameWorld.Say($"{name} (uzak) can {health}/{max}");
        }
        if (dead == deadSet) return;
        deadSet = isDisabled = dead;
        MakeHead();
        playerDeathHead.gameObject.SetActive(dead);
        playerDeathHead.transform.position = at;
        GameWorld.Say($"{name} (uzak) {(dead ? "öldü" : "dirildi")}");
    }
}

public partial class PlayerHealth
{
    private bool RoomHurtOther(int damage, Vector3 at, bool savingGrace, int enemyIndex, bool hurtByHead)
    {
        if (!playerAvatar.Remote) return false;
        playerAvatar.photonView.RPC(nameof(HurtOtherRPC), RpcTarget.All, damage, at.x, at.y, at.z, savingGrace, enemyIndex, hurtByHead);
        return true;
    }

    private void HurtOtherRPC(int damage, float x, float y, float z, bool savingGrace, int enemyIndex, bool hurtByHead)
    {
        if (playerAvatar.photonView.IsMine) HurtOther(damage, new Vector3(x, y, z), savingGrace, enemyIndex, hurtByHead);
    }

    private bool RoomHealOther(int healAmount, bool effect)
    {
        if (!playerAvatar.Remote) return false;
        playerAvatar.photonView.RPC(nameof(HealOtherRPC), RpcTarget.All, healAmount, effect);
        return true;
    }

    private void HealOtherRPC(int healAmount, bool effect) { if (playerAvatar.photonView.IsMine) HealOther(healAmount, effect); }

    internal void Mirror(int value, int max) { health = value; maxHealth = max; }
}

public partial class PlayerTumble
{
    private bool RoomTumble(string rpc, params object[] args)
    {
        if (playerAvatar == null || !playerAvatar.Remote) return false;
        playerAvatar.photonView.RPC(rpc, RpcTarget.All, args);
        return true;
    }

    private bool Mine => playerAvatar.photonView.IsMine;
    private void TumbleSetRPC(bool tumbling, bool playerInput, bool keepHold) { if (Mine) TumbleSet(tumbling, playerInput, keepHold); }
    private void TumbleForceRPC(float x, float y, float z) { if (Mine) TumbleForce(new Vector3(x, y, z)); }
    private void TumbleOverrideTimeRPC(float time) { if (Mine) TumbleOverrideTime(time); }
    private void OverrideTumbleHoldRPC(float time) { if (Mine) OverrideTumbleHold(time); }
}

/// <summary>
/// On the owner's game, sends his avatar's position, health and death four times a second while
/// they change (and every two seconds anyway); on the others, takes them in. Moves counts the
/// moves every game made at once, so a word sent before the last move is not taken.
/// </summary>
internal sealed class AvatarShare : MonoBehaviour
{
    internal int Moves;
    float next, quietUntil;
    string last;

    void Update()
    {
        var avatar = GetComponent<PlayerAvatar>();
        if (avatar == null || !avatar.IsLocal || !SemiFunc.IsMultiplayer() || Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.25f;
        var at = transform.position;
        var health = avatar.playerHealth;
        var state = $"{at}|{health.Health}|{health.MaxHealth}|{avatar.Dead}|{Moves}";
        if (state == last && Time.unscaledTime < quietUntil) return;
        last = state;
        quietUntil = Time.unscaledTime + 2f;
        avatar.photonView.RPC(nameof(AvatarStateRPC), RpcTarget.Others, at.x, at.y, at.z, health.Health, health.MaxHealth, avatar.Dead, Moves);
    }

    private void AvatarStateRPC(float x, float y, float z, int health, int max, bool dead, int moves)
    {
        var avatar = GetComponent<PlayerAvatar>();
        if (avatar == null || avatar.IsLocal || moves < Moves) return;
        Moves = moves;
        avatar.Mirror(new Vector3(x, y, z), health, max, dead);
    }
}
