/*
 * Applies event hazard damage to characters, trees, logs, player-built pieces and ships, either
 * inside a sphere or to every player plus a rotating slice of creatures. ApplyArea gathers
 * colliders into a shared buffer and removes repeat targets through static sets. It sends
 * characters to ApplyCharacter, which filters by ownership, biome, shelter and protection before
 * scaling damage and building a HitData. Only the instance that owns an object's network view
 * damages it, and piece and ship hits never take health below 30% of maximum. The buffers and sets
 * are static and reused, so calls cannot overlap.
 */
namespace WorldCataclysms.Core;

using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WorldCataclysms.Events;
using WorldCataclysms.Survival;

internal static class StrikeDamage
{
    private static readonly System.Reflection.MethodInfo GetDamageModifierMethod = AccessTools.Method(typeof(Character), "GetDamageModifier");
    /// <summary>
    /// Reflection handles are resolved once: the controlled-ship method and attach point locate a
    /// player's ship, and the fire timer serves IsNearFire.
    /// </summary>
    private static readonly System.Reflection.MethodInfo GetControlledShipMethod = AccessTools.Method(typeof(Player), "GetControlledShip");
    private static readonly System.Reflection.FieldInfo AttachPointField = AccessTools.Field(typeof(Player), "m_attachPoint");
    private static readonly System.Reflection.FieldInfo NearFireTimerField = AccessTools.Field(typeof(Player), "m_nearFireTimer");
    /// <summary>
    /// Only the first 24 hits of a roof raycast are examined; any further hits are dropped.
    /// </summary>
    private static readonly RaycastHit[] RoofHits = new RaycastHit[24];
    /// <summary>
    /// An area query fills at most 256 colliders, so in a crowded sphere the extra colliders are
    /// never considered.
    /// </summary>
    private static readonly Collider[] AreaHits = new Collider[256];
    /// <summary>
    /// These sets keep one object with several colliders from being hit more than once in a single
    /// call.
    /// </summary>
    private static readonly HashSet<Character> SeenCharacters = new HashSet<Character>();
    private static readonly HashSet<TreeBase> SeenTrees = new HashSet<TreeBase>();
    private static readonly HashSet<TreeLog> SeenLogs = new HashSet<TreeLog>();
    private static readonly HashSet<WearNTear> SeenPieces = new HashSet<WearNTear>();
    private static int s_areaLayerMask = -1;
    /// <summary>
    /// Start index into the creature list for the next global pass, so successive passes cover
    /// different creatures.
    /// </summary>
    private static int globalAiCursor;

    /// <summary>
    /// Resolves the layer mask once and caches it; if none of the named layers exist the mask stays
    /// -1, which Physics treats as all layers, and the lookup runs again on the next call.
    /// </summary>
    private static int GetAreaLayerMask()
    {
        if (s_areaLayerMask == -1)
            s_areaLayerMask = LayerMask.GetMask("piece", "character", "character_net", "Default", "vehicle") is var mask && mask != 0 ? mask : -1;
        return s_areaLayerMask;
    }
    /// <summary>
    /// Looks for a network view on the target or its parents; damage is applied only where this
    /// instance owns it, so a shared object is hit by one client only.
    /// </summary>
    private static bool Owns(Component target)
    {
        ZNetView view = target.GetComponent<ZNetView>() ?? target.GetComponentInParent<ZNetView>();
        return view != null && view.IsValid() && view.IsOwner();
    }

    /// <summary>
    /// When waveDamaged is given, it carries instance IDs across several calls so that each target
    /// is hit only once per wave; when it is null, repeats are checked only within this call.
    /// </summary>
    public static void ApplyArea(Vector3 position, Vector3 direction, float radius, HazardDamageType damageType,
        float playerDamage, float creatureDamage, float natureDamage, float structureDamage, float pushForce, bool shelter,
        ISet<int> waveDamaged = null)
    {
        int count = Physics.OverlapSphereNonAlloc(position, radius, AreaHits, GetAreaLayerMask(), QueryTriggerInteraction.Ignore);
        SeenCharacters.Clear();
        SeenTrees.Clear();
        SeenLogs.Clear();
        SeenPieces.Clear();
        int treeCount = 0, pieceCount = 0;
        for (int i = 0; i < count; ++i)
        {
            Collider collider = AreaHits[i];
            if (collider == null)
                continue;
            // Un evento regional solo afecta objetivos dentro de su región.
            WorldEventManager ev = WorldEventManager.Instance;
            if (ev != null && !RegionalEventRules.At(ev.EventType, collider.bounds.center))
                continue;
            Character character = collider.GetComponentInParent<Character>();
            // A character is damaged only if it is new to both this call and the wave; players
            // receive playerDamage and every other character creatureDamage.
            if (character != null && SeenCharacters.Add(character) && (waveDamaged == null || waveDamaged.Add(character.GetInstanceID())))
                ApplyCharacter(character, SafePoint(collider, position), position, direction, damageType, character is Player ? playerDamage : creatureDamage, pushForce, shelter);

            // Tree and log hits stop being tried once two have landed in this call.
            if (natureDamage > 0 && treeCount < 2)
            {
                TreeBase tree = collider.GetComponentInParent<TreeBase>();
                if (tree != null && SeenTrees.Add(tree) && (waveDamaged == null || waveDamaged.Add(tree.GetInstanceID())) && Owns(tree))
                {
                    ++treeCount;
                    HitData hit = MakeHit(SafePoint(collider, position), direction, pushForce);
                    hit.m_damage.m_chop = natureDamage;
                    tree.Damage(hit);
                }
                TreeLog log = collider.GetComponentInParent<TreeLog>();
                if (log != null && SeenLogs.Add(log) && (waveDamaged == null || waveDamaged.Add(log.GetInstanceID())) && Owns(log))
                {
                    ++treeCount;
                    HitData hit = MakeHit(SafePoint(collider, position), direction, pushForce);
                    hit.m_damage.m_chop = natureDamage;
                    log.Damage(hit);
                }
            }

            // At most three pieces are damaged per call.
            if (structureDamage > 0 && pieceCount < 3)
            {
                WearNTear piece = collider.GetComponentInParent<WearNTear>();
                if (piece != null && SeenPieces.Add(piece) && (waveDamaged == null || waveDamaged.Add(piece.GetInstanceID())) && Owns(piece))
                {
                    Piece pieceInfo = piece.GetComponent<Piece>();
                    Ship ship = piece.GetComponentInParent<Ship>();
                    // Only player-placed pieces or parts of a ship qualify; natural or world
                    // pieces are left alone.
                    if ((pieceInfo != null && pieceInfo.IsPlacedByPlayer()) || ship != null)
                    {
                        // Land pieces under a player roof or inside an interior are spared, while
                        // ship parts are always exposed.
                        if (ship != null || (!CataclysmStatBalance.HasRoofAt(piece.transform.position) && !Character.InInterior(piece.transform.position)))
                        {
                            // Inside a wave, ship damage is scaled by MarineProtection; a factor
                            // of zero skips the piece entirely.
                            float damageScale = waveDamaged != null && ship != null ? MarineProtection.WaveFactor(ship.transform.position) : 1f;
                            if (damageScale <= 0)
                                continue;
                            float health = piece.GetHealthPercentage() * piece.m_health;
                            // Ships take 40% of the structure damage, and no hit may drop the
                            // piece below 30% of max health. Example: max 1000 at 50% gives health
                            // 500 and headroom 500-300=200; 250 damage becomes 200, and on a ship
                            // 250*0.4=100.
                            float safeDamage = Mathf.Min(ship != null ? structureDamage * 0.4f : structureDamage, Mathf.Max(0, health - piece.m_health * 0.3f));
                            safeDamage *= damageScale;
                            if (safeDamage <= 0)
                                continue;
                            ++pieceCount;
                            // The push is scaled by the same wave factor as the damage.
                            HitData hit = MakeHit(SafePoint(collider, position), direction, pushForce * damageScale);
                            hit.m_damage.m_blunt = safeDamage;
                            piece.Damage(hit);
                            if (ship != null && pushForce > 0)
                            {
                                // The ship's rigidbody also receives an impulse of 35% of the
                                // scaled push along the hit direction.
                                Rigidbody body = ship.GetComponent<Rigidbody>();
                                if (body != null)
                                    body.AddForce(direction.normalized * pushForce * damageScale * 0.35f, ForceMode.Impulse);
                            }
                        }
                    }
                }
            }
        }
        // Clearing the entries releases collider references held by the static buffer until the
        // next query.
        for (int i = 0; i < count; ++i)
            AreaHits[i] = null;
    }

    /// <summary>
    /// Deals fire damage to the ship a player steers or is attached to, using the same 30% health
    /// floor as ApplyArea, and only when this instance owns the ship.
    /// </summary>
    internal static void ApplyShipExposure(Player player, float damage)
    {
        if (player == null || damage <= 0)
            return;
        Ship ship = GetControlledShipMethod?.Invoke(player, null) as Ship;
        // If no ship is being steered, the player's attach point is used to find a ship in its
        // parents.
        if (ship == null && player.IsAttachedToShip() && AttachPointField != null && AttachPointField.GetValue(player) is Transform attach)
            ship = attach.GetComponentInParent<Ship>();
        WearNTear wear = ship != null ? ship.GetComponentInParent<WearNTear>() : null;
        if (wear == null || !Owns(wear))
            return;
        float health = wear.GetHealthPercentage() * wear.m_health;
        float safeDamage = Mathf.Min(damage, Mathf.Max(0, health - wear.m_health * 0.3f));
        if (safeDamage <= 0)
            return;
        HitData hit = MakeHit(ship.transform.position, Vector3.up, 0);
        hit.m_damage.m_fire = safeDamage;
        wear.Damage(hit);
    }

    /// <summary>
    /// Every player is checked with shelter rules applied; creatures always ignore shelter and get
    /// no origin, so they are pushed along the given direction.
    /// </summary>
    public static void ApplyGlobalCharacters(Vector3 direction, HazardDamageType damageType,
        float playerDamage, float creatureDamage, float pushForce, bool shelter)
    {
        foreach (Player player in Player.GetAllPlayers())
            ApplyCharacter(player, player != null ? player.GetCenterPoint() : Vector3.zero, Vector3.zero, direction, damageType, playerDamage, pushForce, shelter);
        List<BaseAI> creatures = BaseAI.GetAllInstances();
        // Each pass checks at most 32 creatures and wraps around the list. Example: 100 creatures
        // with the cursor at 90 visits indices 90–99 and 0–21, then the cursor moves to 22.
        int checks = Mathf.Min(32, creatures.Count);
        for (int i = 0; i < checks; ++i)
        {
            BaseAI ai = creatures[(globalAiCursor + i) % creatures.Count];
            if (ai == null)
                continue;
            Character character = ai.GetComponent<Character>();
            if (character != null && character is not Player)
                ApplyCharacter(character, character.GetCenterPoint(), Vector3.zero, direction, damageType, creatureDamage, pushForce, false);
        }
        if (creatures.Count > 0)
            globalAiCursor = (globalAiCursor + checks) % creatures.Count;
    }

    /// <summary>
    /// The origin is used only to derive a push direction when forcedDirection is near zero;
    /// Vector3.zero means there is no origin.
    /// </summary>
    private static void ApplyCharacter(Character character, Vector3 hitPoint, Vector3 origin, Vector3 forcedDirection,
        HazardDamageType damageType, float damage, float pushForce, bool shelter)
    {
        // Bosses, dead characters and characters owned by other clients are never damaged.
        if (character == null || !Owns(character) || character.IsDead() || character.IsBoss() || damage <= 0)
            return;
        Player player = character as Player;
        // Los seres de un bioma no afectado por el evento activo no reciben daño.
        WorldEventManager ev = WorldEventManager.Instance;
        // The biome filter runs only in the Active phase; non-players use the world generator's
        // biome at their position, or Meadows when no generator exists.
        if (ev != null && ev.Phase == EventPhase.Active)
        {
            Heightmap.Biome biome = player != null ? player.GetCurrentBiome()
                : WorldGenerator.instance == null ? Heightmap.Biome.Meadows : WorldGenerator.instance.GetBiome(character.transform.position);
            if (!WorldEventManager.IsBiomeApplicable(ev.EventType, biome))
                return;
        }
        if (player != null)
        {
            if (player.InIntro() || player.InInterior() || RespawnProtection.IsProtected(player))
                return;
            if (shelter)
            {
                bool covered = player.InShelter() || HasRoof(player);
                // Against frost, cover is enough only when the player is also near a fire; for
                // every other type, cover alone blocks the damage.
                if (damageType == HazardDamageType.Frost ? covered && IsNearFire(player) : covered)
                    return;
            }
            bool apexProtected = false;
            // Full apex protection cancels the hit; otherwise its out value feeds the partial
            // reduction below.
            if (ev != null && CataclysmItems.HasApexProtection(ev.EventType, player, out apexProtected))
                return;
            float mitigation = ProtectionRules.PartialFactor(CataclysmItems.HasWispProtection(player), apexProtected);
            damage = EventBalanceRules.Impact(ev != null ? ev.EventType : (WorldEventType)(-1), damage, player.GetMaxHealth(), CataclysmDayScaling.GetDayIntensity(), mitigation);
            // A partial protection factor below 1 also weakens the push in the same proportion.
            if (mitigation < 1)
                pushForce *= mitigation;
        }
        else
        {
            if (Character.InInterior(character.transform.position))
                return;
            float worldScale = CataclysmDayScaling.GetDayIntensity();
            if (character.IsTamed())
            {
                if (ev != null && CataclysmStatBalance.IsTamedProtected(character, ev.EventType))
                    return;
                // Tamed creatures take a quarter of the day-scaled damage and are not pushed below
                // 25% of max health. Example: max 200 and health 80 give a floor of 50, so a
                // scaled hit of 100 is cut to 30.
                damage *= 0.25f * worldScale;
                if (character.GetHealth() - damage < character.GetMaxHealth() * 0.25f)
                {
                    damage = Mathf.Max(0, character.GetHealth() - character.GetMaxHealth() * 0.25f);
                    if (damage <= 0.1f)
                        return;
                }
                pushForce *= 0.35f;
            }
            else
                damage *= Mathf.Clamp(worldScale, 0.6f, 1.4f);
        }

        Vector3 direction = forcedDirection;
        // Without a forced direction, the push runs horizontally away from the origin; if that is
        // also near zero, it falls back to world forward.
        if (direction.sqrMagnitude < 0.01f && origin != Vector3.zero)
        {
            direction = character.transform.position - origin;
            direction.y = 0;
        }
        if (direction.sqrMagnitude < 0.01f)
            direction = Vector3.forward;
        direction.Normalize();

        HitData hit = MakeHit(hitPoint, direction, pushForce);
        SetDamage(hit, damageType, damage);
        if (player != null)
        {
            // Players may dodge any event hit, but only blunt damage can be blocked.
            hit.m_dodgeable = true;
            hit.m_blockable = damageType == HazardDamageType.Blunt;
        }
        character.Damage(hit);
    }

    private static HitData MakeHit(Vector3 point, Vector3 direction, float pushForce)
    {
        // Hits ignore PvP settings and default to being neither dodgeable nor blockable.
        return new HitData { m_point = point, m_dir = direction, m_pushForce = pushForce, m_dodgeable = false, m_blockable = false, m_ignorePVP = true };
    }
    /// <summary>
    /// Uses the point of the collider's bounds closest to the source, or the source itself when
    /// there is no collider.
    /// </summary>
    private static Vector3 SafePoint(Collider collider, Vector3 position) => collider != null ? collider.bounds.ClosestPoint(position) : position;
    private static void SetDamage(HitData hit, HazardDamageType type, float amount)
    {
        switch (type)
        {
            case HazardDamageType.Poison: hit.m_damage.m_poison = amount; break;
            case HazardDamageType.Fire: hit.m_damage.m_fire = amount; break;
            case HazardDamageType.Blunt: hit.m_damage.m_blunt = amount; break;
            case HazardDamageType.Frost: hit.m_damage.m_frost = amount; break;
            case HazardDamageType.Spirit: hit.m_damage.m_spirit = amount; break;
            // Any type not listed here, including one added later to the enum, is dealt as
            // lightning.
            default: hit.m_damage.m_lightning = amount; break;
        }
    }

    /// <summary>
    /// A player counts as roofed when any player-placed piece lies within 100 units straight up;
    /// all layers are tested and triggers are ignored.
    /// </summary>
    internal static bool HasRoof(Player player)
    {
        int count = Physics.RaycastNonAlloc(player.GetCenterPoint(), Vector3.up, RoofHits, 100f, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; ++i)
        {
            Piece piece = RoofHits[i].collider.GetComponentInParent<Piece>();
            if (piece != null && piece.IsPlacedByPlayer())
                return true;
        }
        return false;
    }

    // Usa el temporizador de cercanía al fuego del propio juego.
    internal static bool IsNearFire(Player player) => player != null && (float)NearFireTimerField.GetValue(player) < 0.25f;
}
