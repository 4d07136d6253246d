/*
 * Applies cataclysm strike effects to characters, trees, logs, player-built pieces and ships. The
 * code uses Valheim types and reaches private members through Harmony reflection. ApplyArea
 * gathers colliders in a sphere and hits each target at most once per call, and once per wave when
 * a shared ID set is passed. ApplyGlobalCharacters covers every player on each call but only a
 * rotating batch of creatures. Both route through ApplyCharacter, which applies the owner, biome,
 * shelter and protection rules. StrikeGate separately accepts strike sequence numbers only when
 * they increase strictly within one session.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WorldCataclysms.Core;

internal static class StrikeDamage
{
    /// <summary>
    /// Reflection handles are resolved once. The overlap and raycast buffers and the Seen sets are
    /// static and shared, so these methods reuse the same storage on every call.
    /// </summary>
    private static readonly MethodInfo GetDamageModifierMethod = AccessTools.Method(
        typeof(Character), "GetDamageModifier");
    private static readonly MethodInfo GetControlledShipMethod = AccessTools.Method(
        typeof(Player), "GetControlledShip");
    private static readonly FieldInfo AttachPointField = AccessTools.Field(
        typeof(Player), "m_attachPoint");
    private static readonly FieldInfo NearFireTimerField = AccessTools.Field(
        typeof(Player), "m_nearFireTimer");
    private static readonly RaycastHit[] RoofHits = new RaycastHit[24];
    private static readonly Collider[] AreaHits = new Collider[256];
    /// <summary>
    /// Index into BaseAI.GetAllInstances() where the next creature batch starts; it persists
    /// between ApplyGlobalCharacters calls.
    /// </summary>
    private static int globalAiCursor;
    private static readonly HashSet<Character> SeenCharacters = new();
    private static readonly HashSet<TreeBase> SeenTrees = new();
    private static readonly HashSet<TreeLog> SeenLogs = new();
    private static readonly HashSet<WearNTear> SeenPieces = new();
    private static int s_areaLayerMask = -1;

    private static int GetAreaLayerMask()
    {
        // The mask is cached after the first non-zero result. If every named layer is missing, the
        // value stays -1, which matches all layers, and the lookup is retried on the next call.
        if (s_areaLayerMask == -1)
        {
            int mask = LayerMask.GetMask("piece", "character",
                "character_net", "Default", "vehicle");
            s_areaLayerMask = mask != 0 ? mask : -1;
        }
        return s_areaLayerMask;
    }

    /// <summary>
    /// Only the network owner applies damage. The view is looked up on the component first and then
    /// on its parents.
    /// </summary>
    private static bool Owns(Component target)
    {
        ZNetView view = target.GetComponent<ZNetView>()
            ?? target.GetComponentInParent<ZNetView>();
        return view != null && view.IsValid() && view.IsOwner();
    }

    public static void ApplyArea(Vector3 position, Vector3 direction,
        float radius, HazardDamageType damageType, float playerDamage,
        float creatureDamage, float natureDamage, float structureDamage,
        float pushForce, bool shelter, ISet<int>? waveDamaged = null)
    {
        // At most 256 colliders are considered; overlaps beyond that are dropped.
        int count = Physics.OverlapSphereNonAlloc(position, radius, AreaHits,
            GetAreaLayerMask(), QueryTriggerInteraction.Ignore);
        SeenCharacters.Clear();
        SeenTrees.Clear();
        SeenLogs.Clear();
        SeenPieces.Clear();
        int treeHits = 0;
        int pieceHits = 0;
        for (int i = 0; i < count; i++)
        {
            Collider? collider = AreaHits[i];
            if (collider == null) continue;
            Character character = collider.GetComponentInParent<Character>();
            // One character can own several colliders. The Seen set stops repeats within this
            // call, and waveDamaged stops repeats across calls that share it.
            if (character != null && SeenCharacters.Add(character) &&
                (waveDamaged == null ||
                    waveDamaged.Add(character.GetInstanceID())))
            {
                float damage = character is Player ? playerDamage : creatureDamage;
                ApplyCharacter(character, SafePoint(collider, position), position,
                    direction, damageType, damage, pushForce, shelter);
            }
            // The counter is checked once per collider, before its tree and its log are both
            // tried.
            if (natureDamage > 0f && treeHits < 2)
            {
                TreeBase tree = collider.GetComponentInParent<TreeBase>();
                if (tree != null && SeenTrees.Add(tree) &&
                    (waveDamaged == null ||
                        waveDamaged.Add(tree.GetInstanceID())) &&
                    Owns(tree))
                {
                    treeHits++;
                    var hit = MakeHit(SafePoint(collider, position), direction,
                        pushForce);
                    hit.m_damage.m_chop = natureDamage;
                    tree.Damage(hit);
                }
                TreeLog log = collider.GetComponentInParent<TreeLog>();
                if (log != null && SeenLogs.Add(log) &&
                    (waveDamaged == null ||
                        waveDamaged.Add(log.GetInstanceID())) &&
                    Owns(log))
                {
                    treeHits++;
                    var hit = MakeHit(SafePoint(collider, position), direction,
                        pushForce);
                    hit.m_damage.m_chop = natureDamage;
                    log.Damage(hit);
                }
            }
            if (structureDamage > 0f && pieceHits < 3)
            {
                WearNTear? targetPiece =
                    collider.GetComponentInParent<WearNTear>();
                if (targetPiece != null && SeenPieces.Add(targetPiece) &&
                    (waveDamaged == null ||
                        waveDamaged.Add(targetPiece.GetInstanceID())) &&
                    Owns(targetPiece))
                {
                    Piece? targetShared = targetPiece.GetComponent<Piece>();
                    Ship ship = targetPiece.GetComponentInParent<Ship>();
                    // Only player-placed pieces or anything under a Ship is damaged. Roofed or
                    // interior pieces that are not on a ship are skipped, which also ends this
                    // collider's iteration.
                    if ((targetShared != null && targetShared.IsPlacedByPlayer()) ||
                        ship != null)
                    {
                        if (ship == null && (CataclysmStatBalance.HasRoofAt(
                                    targetPiece.transform.position) ||
                                Character.InInterior(
                                    targetPiece.transform.position)))
                        {
                            continue;
                        }
                        // Damage never takes a piece below 30% of its max health. For example,
                        // with m_health 1000 at 50%, current is 500 and the headroom is 200, so a
                        // structureDamage of 150 deals 150, or 60 on a ship. At 32% the headroom
                        // is only 20.
                        float current = targetPiece.GetHealthPercentage() *
                            targetPiece.m_health;
                        // A strike flays exposed structures but leaves the hull floating.
                        float amount = Mathf.Min(
                            ship != null ? structureDamage * 0.4f
                                         : structureDamage,
                            Mathf.Max(0f,
                                current - targetPiece.m_health * 0.3f));
                        if (amount <= 0f) continue;
                        pieceHits++;
                        HitData hit = MakeHit(
                            SafePoint(collider, position), direction, pushForce);
                        hit.m_damage.m_blunt = amount;
                        targetPiece.Damage(hit);
                        if (ship != null && pushForce > 0f)
                        {
                            Rigidbody? body =
                                ship.GetComponent<Rigidbody>();
                            if (body != null)
                            {
                                body.AddForce(direction.normalized *
                                    pushForce * 0.35f, ForceMode.Impulse);
                            }
                        }
                    }
                }
            }
        }
        // Clears the used slots so the shared buffer holds no collider references between calls.
        for (int i = 0; i < count; i++) AreaHits[i] = null!;
    }

    internal static void ApplyShipExposure(Player player, float damage)
    {
        if (player == null || damage <= 0f) return;
        // Looks for the ship the player steers first, then for the ship under the player's attach
        // point if they are attached to one.
        Ship? ship =
                GetControlledShipMethod?.Invoke(player, null) as Ship;
        if (ship == null && player.IsAttachedToShip() &&
            AttachPointField != null &&
            AttachPointField.GetValue(player) is Transform attachPoint &&
            attachPoint != null)
        {
            ship = attachPoint.GetComponentInParent<Ship>();
        }
        WearNTear? shipTarget = ship == null
            ? null : ship.GetComponentInParent<WearNTear>();
        if (shipTarget == null || !Owns(shipTarget)) return;
        float current = shipTarget.GetHealthPercentage() * shipTarget.m_health;
        // Local smoke exposure drains above the hull safety floor but never sinks it.
        float amount = Mathf.Min(damage,
            Mathf.Max(0f, current - shipTarget.m_health * 0.3f));
        if (amount <= 0f) return;
        HitData hit = MakeHit(ship!.transform.position, Vector3.up, 0f);
        hit.m_damage.m_fire = amount;
        shipTarget.Damage(hit);
    }

    public static void ApplyGlobalCharacters(Vector3 direction,
        HazardDamageType damageType, float playerDamage, float creatureDamage,
        float pushForce, bool shelter)
    {
        // Players get a zero origin, so the hit direction comes only from the direction argument
        // or falls back to forward.
        foreach (Player player in Player.GetAllPlayers())
        {
            ApplyCharacter(player,
                player != null ? player.GetCenterPoint() : Vector3.zero,
                Vector3.zero, direction, damageType, playerDamage, pushForce,
                shelter);
        }
        List<BaseAI> all = BaseAI.GetAllInstances();
        // Only up to 32 creatures are processed per call. For example, with 80 instances and the
        // cursor at 64, indices 64–79 and 0–15 are hit and the cursor becomes 16. The modulo keeps
        // indices valid if the list shrinks between calls.
        int batch = Mathf.Min(32, all.Count);
        for (int n = 0; n < batch; n++)
        {
            BaseAI? ai = all[(globalAiCursor + n) % all.Count];
            if (ai == null) continue;
            Character? creature = ai.GetComponent<Character>();
            if (creature == null || creature is Player) continue;
            // Creatures ignore the shelter flag here.
            ApplyCharacter(creature, creature.GetCenterPoint(), Vector3.zero,
                direction, damageType, creatureDamage, pushForce, false);
        }
        if (all.Count > 0) globalAiCursor = (globalAiCursor + batch) % all.Count;
    }

    private static void ApplyCharacter(Character character, Vector3 hitPoint,
        Vector3 origin, Vector3 forcedDirection, HazardDamageType damageType,
        float damage, float pushForce, bool shelter)
    {
        // Bosses, dead characters, non-owned characters and non-positive damage are all ignored
        // before anything else runs.
        if (character == null || !Owns(character) || character.IsDead() ||
            character.IsBoss() || damage <= 0f) return;
        Player? player = character as Player;
        WorldEventManager? manager = WorldEventManager.Instance;
        // The biome filter applies only while an event is active. A creature's biome comes from
        // the world generator, or defaults to Meadows when there is none.
        if (manager != null && manager.Phase == EventPhase.Active &&
            !WorldEventManager.IsBiomeApplicable(manager.EventType,
                player != null ? player.GetCurrentBiome() :
                WorldGenerator.instance != null
                    ? WorldGenerator.instance.GetBiome(
                        character.transform.position)
                    : Heightmap.Biome.Meadows))
        {
            return;
        }
        if (player != null)
        {
            if (player.InIntro() || player.InInterior() ||
                RespawnProtection.IsProtected(player))
            {
                return;
            }
            if (shelter)
            {
                bool outdoorShelter = player.InShelter() || HasRoof(player);
                // For non-frost hazards, a shelter or a player-built roof is enough. For frost,
                // the player must be in an interior, or be sheltered and near a fire.
                if (damageType != HazardDamageType.Frost ? outdoorShelter :
                    player.InInterior() || (outdoorShelter && IsNearFire(player)))
                {
                    return;
                }
            }
            bool apexProtected = false;
            // An apex item either blocks the hazard entirely or sets apexProtected, which softens
            // it below.
            if (manager != null && CataclysmItems.HasApexProtection(
                    manager.EventType, player, out apexProtected))
            {
                return;
            }
            // Players take no health damage; the hazard drains stamina instead.
            float dayIntensity = CataclysmDayScaling.GetDayIntensity();
            damage = 0f;
            // The drain is skipped at 12 stamina or below. Otherwise it is 4.5, or 2.5 with apex,
            // times the day intensity clamped to 0.6–1.35; at intensity 2 that is 4.5 × 1.35 =
            // 6.075. The hit still lands with zero damage so the push applies.
            if (player.GetStamina() > 12f)
            {
                player.UseStamina((apexProtected ? 2.5f : 4.5f) *
                    Mathf.Clamp(dayIntensity, 0.6f, 1.35f));
            }
            if (apexProtected) pushForce *= 0.5f;
        }
        else
        {
            if (Character.InInterior(character.transform.position)) return;
            // Creature damage scales with the day intensity.
            float dayIntensity = CataclysmDayScaling.GetDayIntensity();
            if (character.IsTamed())
            {
                // Tamed creatures are never pushed below a quarter of their health.
                if (manager != null &&
                    CataclysmStatBalance.IsTamedProtected(
                        character, manager.EventType))
                {
                    return;
                }
                // Example: max 200, health 80, damage 300 at intensity 1 gives 75. Since 80 − 75
                // is below 50, damage becomes 30. At 50.1 health or less the hit is dropped.
                damage *= 0.25f * dayIntensity;
                if (character.GetHealth() - damage <
                    character.GetMaxHealth() * 0.25f)
                {
                    damage = Mathf.Max(0f,
                        character.GetHealth() -
                        character.GetMaxHealth() * 0.25f);
                    if (damage <= 0.1f) return;
                }
                pushForce *= 0.35f;
            }
            else
            {
                damage *= Mathf.Clamp(dayIntensity, 0.6f, 1.4f);
            }
        }
        Vector3 direction = forcedDirection;
        // With no usable forced direction, the push points horizontally away from the origin, and
        // falls back to world forward.
        if (direction.sqrMagnitude < 0.01f && origin != Vector3.zero)
        {
            direction = character.transform.position - origin;
            direction.y = 0f;
        }
        if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward;
        direction.Normalize();
        HitData hit = MakeHit(hitPoint, direction, pushForce);
        SetDamage(hit, damageType, damage);
        character.Damage(hit);
    }

    /// <summary>
    /// Strike hits cannot be dodged or blocked and ignore PVP settings.
    /// </summary>
    private static HitData MakeHit(Vector3 point, Vector3 direction, float pushForce)
        => new()
        {
            m_point = point,
            m_dir = direction,
            m_pushForce = pushForce,
            m_dodgeable = false,
            m_blockable = false,
            m_ignorePVP = true
        };

    /// <summary>
    /// The hit point is the point on the collider's bounds nearest the strike centre.
    /// </summary>
    private static Vector3 SafePoint(Collider collider, Vector3 position)
        => collider != null ? collider.bounds.ClosestPoint(position)
            : position;

    /// <summary>
    /// Any type not listed, including future enum values, becomes lightning damage.
    /// </summary>
    private static void SetDamage(HitData hit, HazardDamageType type, float amount)
    {
        switch (type)
        {
            case HazardDamageType.Poison: hit.m_damage.m_poison = amount; break;
            case HazardDamageType.Fire: hit.m_damage.m_fire = amount; break;
            case HazardDamageType.Blunt: hit.m_damage.m_blunt = amount; break;
            case HazardDamageType.Frost: hit.m_damage.m_frost = amount; break;
            case HazardDamageType.Spirit: hit.m_damage.m_spirit = amount; break;
            default: hit.m_damage.m_lightning = amount; break;
        }
    }

    /// <summary>
    /// Casts straight up for 100 units on every layer. Any player-placed piece among up to 24 hits
    /// counts as a roof, not just the first hit.
    /// </summary>
    internal static bool HasRoof(Player player)
    {
        int count = Physics.RaycastNonAlloc(player.GetCenterPoint(), Vector3.up,
            RoofHits, 100f, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Piece? piece = RoofHits[i].collider.GetComponentInParent<Piece>();
            if (piece != null && piece.IsPlacedByPlayer()) return true;
        }
        return false;
    }

    /// <summary>
    /// Treats the player as near a fire when the private near-fire timer is below 0.25.
    /// </summary>
    internal static bool IsNearFire(Player player)
        => player != null &&
            (float)NearFireTimerField.GetValue(player) < 0.25f;
}

/// <summary>
/// Holds per-session state. Accept returns false until Reset is called.
/// </summary>
public sealed class StrikeGate
{
    private string? session;
    private int lastSequence;

    public void Reset(string currentSession)
    {
        session = currentSession;
        lastSequence = 0;
    }

    /// <summary>
    /// Sequences must rise strictly within the current session. For example, after Reset("a"),
    /// Accept("a", 1) is true, a repeated Accept("a", 1) is false, and Accept("b", 2) is false.
    /// </summary>
    public bool Accept(string currentSession, int sequence)
    {
        if (session == null || currentSession != session ||
            sequence <= lastSequence) return false;
        lastSequence = sequence;
        return true;
    }
}
