/*
 * Replaces a spawned character body's existing model and behaviour with primitive-built geometry
 * and box colliders for placed structures and an energy core. The two entry points,
 * ApplyStructureVisualsAndColliders and ApplyEnergyCoreVisuals, first hide the model's renderers
 * and freeze the body at a fixed pose. They then create a named visual root, and the presence of
 * that root makes later calls skip the build. Builders choose parts by def.Id and create every
 * part through CreatePrimitivePart, which removes the primitive's collider, so collision comes
 * only from the separately added boxes and resized hurtboxes. Every material is created on one
 * shader that GetSafeRoR2Shader resolves once and caches.
 */
using UnityEngine;
using RoR2;
using EntityStates;

namespace RoR2BaseDefense
{
    /// <summary>
    /// The only state is the cached shader. Every method works on the GameObject or Transform
    /// passed in and adds children under it, so the created parts are destroyed along with that
    /// parent.
    /// </summary>
    public static class VanillaVisualBuilder
    {
        /// <summary>
        /// Resolved on first use and then shared by every material this class creates. Once it is
        /// non-null it is never looked up again.
        /// </summary>
        private static Shader cachedSafeShader = null;

        /// <summary>
        /// Tries each source in turn: LegacyShaderAPI, then Shader.Find with the same name, then
        /// the built-in Standard shader, then the shader on a temporary cube's default material.
        /// The first non-null result is cached and returned on every later call.
        /// </summary>
        public static Shader GetSafeRoR2Shader()
        {
            if (cachedSafeShader != null) return cachedSafeShader;
            try
            {
                // Any exception from this lookup is swallowed, so the fallbacks below still run.
                cachedSafeShader = LegacyShaderAPI.Find("Hopoo Games/Deferred/Standard");
            }
            catch { }
            if (cachedSafeShader == null)
            {
                // Shader.Find returns null for shaders that are not loaded or included, so either
                // name can fail here.
                cachedSafeShader = Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard");
            }
            if (cachedSafeShader == null)
            {
                // Last resort: the cube's default material carries some shader. Object.Destroy is
                // deferred to the end of the frame, so the cube stays in the scene briefly.
                GameObject dummy = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cachedSafeShader = dummy.GetComponent<Renderer>().sharedMaterial.shader;
                Object.Destroy(dummy);
            }
            return cachedSafeShader;
        }

        /// <summary>
        /// Always hides the model. When disableVanillaGun is true it also switches off the AI
        /// components on the body's master and the body's own skill inputs. A null bodyObj does
        /// nothing, and a missing master skips only the AI part.
        /// </summary>
        public static void StripTurretMechanicsAndHideMesh(GameObject bodyObj, bool disableVanillaGun)
        {
            if (bodyObj == null) return;

            // Runs whatever disableVanillaGun is, so a structure that keeps its gun still loses
            // the original mesh.
            HideVanillaTurretMesh(bodyObj);

            CharacterBody bodyComponent = bodyObj.GetComponent<CharacterBody>();
            if (bodyComponent != null && bodyComponent.master != null)
            {
                if (disableVanillaGun)
                {
                    // GetComponents returns every instance on the master, so all ownership, driver
                    // and AI components are turned off, not only the first of each.
                    RoR2.CharacterAI.AIOwnership[] allOwnerships = bodyComponent.master.GetComponents<RoR2.CharacterAI.AIOwnership>();
                    foreach (var ownership in allOwnerships) ownership.enabled = false;
                    RoR2.CharacterAI.AISkillDriver[] allDrivers = bodyComponent.master.GetComponents<RoR2.CharacterAI.AISkillDriver>();
                    foreach (var driver in allDrivers) driver.enabled = false;
                    RoR2.CharacterAI.BaseAI[] vanillaAIComponents = bodyComponent.master.GetComponents<RoR2.CharacterAI.BaseAI>();
                    foreach (var ai in vanillaAIComponents)
                    {
                        // Besides being disabled, each AI is left with an empty driver array and a
                        // reset current target, so it has neither even if it is enabled again.
                        ai.skillDrivers = System.Array.Empty<RoR2.CharacterAI.AISkillDriver>();
                        ai.currentEnemy?.Reset();
                        ai.enabled = false;
                    }
                }
            }

            // This body-side shutdown also runs when the master was missing above.
            if (disableVanillaGun)
            {
                InputBankTest input = bodyObj.GetComponent<InputBankTest>();
                if (input != null)
                {
                    // Releases the primary and secondary buttons, so no press stays held from
                    // before the AI components were switched off.
                    input.skill1.PushState(false);
                    input.skill2.PushState(false);
                }
                SkillLocator skills = bodyObj.GetComponent<SkillLocator>();
                if (skills != null)
                {
                    // Both skill slots and the locator itself are disabled. Null slots are
                    // skipped.
                    if (skills.primary != null) skills.primary.enabled = false;
                    if (skills.secondary != null) skills.secondary.enabled = false;
                    skills.enabled = false;
                }
                EntityStateMachine[] machines = bodyObj.GetComponents<EntityStateMachine>();
                foreach (var machine in machines)
                {
                    // Only machines named Weapon or Body are sent to Idle. Every other state
                    // machine keeps its current state.
                    if (machine.customName == "Weapon" || machine.customName == "Body")
                    {
                        machine.SetNextState(new Idle());
                    }
                }
            }
        }

        /// <summary>
        /// Freezes the body at an exact world pose. Each facing, motor and capsule component that
        /// exists is disabled, and TryGetComponent skips any that are absent; the transform is then
        /// written directly. With the root capsule off, collision is left to the box colliders that
        /// the structure builders add.
        /// </summary>
        public static void DisableMotorAndSnapTransform(GameObject bodyObj, Vector3 exactPos, Quaternion exactRot)
        {
            if (bodyObj == null) return;

            if (bodyObj.TryGetComponent<CharacterDirection>(out var dir)) dir.enabled = false;
            if (bodyObj.TryGetComponent<CharacterMotor>(out var motor)) motor.enabled = false;
            if (bodyObj.TryGetComponent<KinematicCharacterController.KinematicCharacterMotor>(out var kinMotor)) kinMotor.enabled = false;
            if (bodyObj.TryGetComponent<CapsuleCollider>(out var col)) col.enabled = false;

            bodyObj.transform.position = exactPos;
            bodyObj.transform.rotation = exactRot;
        }

        /// <summary>
        /// Builds the core's look: a dark plate, a glowing sphere, four pylons and a cyan point
        /// light, plus an aim box and enlarged hurtboxes. If a CoreCustomVisualRoot child already
        /// exists, the method returns before hiding, snapping or adding anything.
        /// </summary>
        public static void ApplyEnergyCoreVisuals(GameObject coreBodyObj)
        {
            if (coreBodyObj == null) return;
            if (coreBodyObj.transform.Find("CoreCustomVisualRoot") != null) return;

            HideVanillaTurretMesh(coreBodyObj);
            // Snaps to the body's current position with identity rotation, so the core ends up
            // upright with no yaw whatever rotation it spawned with.
            DisableMotorAndSnapTransform(coreBodyObj, coreBodyObj.transform.position, Quaternion.identity);

            // A 3.2 cube centred 1.6 up spans local Y 0 to 3.2. Through ExpandHurtBoxes, box
            // hurtboxes become 3.68 on each side, sphere hurtboxes take radius 2.08, and capsules
            // take radius 1.92 and height 3.2.
            EnsureAimAndDamageCollider(coreBodyObj, new Vector3(0f, 1.6f, 0f), new Vector3(3.2f, 3.2f, 3.2f));

            // All core parts and the light hang off this one root. Destroying it removes the
            // custom look and also clears the repeat-call guard above.
            GameObject visualRoot = new GameObject("CoreCustomVisualRoot");
            visualRoot.transform.SetParent(coreBodyObj.transform, false);
            visualRoot.transform.localPosition = Vector3.zero;

            Material glowCyanMat = CreateGlowingMaterial(new Color(0.1f, 0.85f, 1.0f), 2.5f);
            Material solidDarkMat = CreateSolidMaterial(new Color(0.18f, 0.22f, 0.3f));

            // Unity's cylinder primitive is 2 units tall at scale 1. A Y scale of 0.4 therefore
            // gives a plate 0.8 tall centred at 0.4, so it spans local Y 0 to 0.8.
            GameObject basePlate = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The decorative primitive gets no collision of its own; only the aim box and
            // hurtboxes remain.
            Object.Destroy(basePlate.GetComponent<Collider>());
            basePlate.transform.SetParent(visualRoot.transform, false);
            basePlate.transform.localPosition = new Vector3(0f, 0.4f, 0f);
            basePlate.transform.localScale = new Vector3(3.4f, 0.4f, 3.4f);
            basePlate.GetComponent<Renderer>().sharedMaterial = solidDarkMat;

            // A sphere 2.4 across, centred at 2.3, spans Y 1.1 to 3.5, just above the plate.
            GameObject core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(core.GetComponent<Collider>());
            core.transform.SetParent(visualRoot.transform, false);
            core.transform.localPosition = new Vector3(0f, 2.3f, 0f);
            core.transform.localScale = new Vector3(2.4f, 2.4f, 2.4f);
            core.GetComponent<Renderer>().sharedMaterial = glowCyanMat;

            // Places four pylons at 0, 90, 180 and 270 degrees on a 1.4 radius. For example, i = 1
            // gives pi/2 and a position of about (0, 1.8, 1.4). Each pylon is 2.6 tall and spans Y
            // 0.5 to 3.1.
            for (int i = 0; i < 4; i++)
            {
                float angle = i * 90f * Mathf.Deg2Rad;
                GameObject pylon = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(pylon.GetComponent<Collider>());
                pylon.transform.SetParent(visualRoot.transform, false);
                pylon.transform.localPosition = new Vector3(Mathf.Cos(angle) * 1.4f, 1.8f, Mathf.Sin(angle) * 1.4f);
                pylon.transform.localScale = new Vector3(0.35f, 2.6f, 0.35f);
                pylon.GetComponent<Renderer>().sharedMaterial = solidDarkMat;
            }

            // The light sits on the root at the body origin, not inside the sphere, and reaches 18
            // units.
            Light readyLight = visualRoot.AddComponent<Light>();
            readyLight.type = LightType.Point;
            readyLight.color = new Color(0.2f, 0.85f, 1.0f);
            readyLight.range = 18f;
            readyLight.intensity = 4f;
        }

        /// <summary>
        /// Main entry point for placed structures. Every call hides the model and snaps the body to
        /// exactPos and exactRot, but only the first call, made before a CustomStructureVisual
        /// child exists, builds geometry and colliders. BlocksAndTraps get world-layer blockers
        /// through the geometry path. Stations and every other category get an aim box plus station
        /// or turret shapes.
        /// </summary>
        public static void ApplyStructureVisualsAndColliders(GameObject bodyObj, BuildableDef def, Vector3 exactPos, Quaternion exactRot)
        {
            if (bodyObj == null || def == null) return;

            HideVanillaTurretMesh(bodyObj);
            DisableMotorAndSnapTransform(bodyObj, exactPos, exactRot);

            // This check comes after the snap, so calling again with a new pose moves an existing
            // structure without rebuilding it.
            if (bodyObj.transform.Find("CustomStructureVisual") != null) return;

            GameObject visualRoot = new GameObject("CustomStructureVisual");
            visualRoot.transform.SetParent(bodyObj.transform, false);
            visualRoot.transform.localPosition = Vector3.zero;
            visualRoot.transform.localRotation = Quaternion.identity;

            // Blocks and traps get no aim box here. With isGhostPreview false,
            // BuildBlockOrTrapGeometry adds the world blockers and sizes the hurtboxes.
            if (def.Category == BuildCategory.BlocksAndTraps)
            {
                BuildBlockOrTrapGeometry(bodyObj, visualRoot.transform, def, false);
            }
            else if (def.Category == BuildCategory.Stations)
            {
                // The station aim box spans local Y 0 to 2.6 on a 2.2 footprint, and box hurtboxes
                // grow to 2.53 by 2.99 by 2.53.
                EnsureAimAndDamageCollider(bodyObj, new Vector3(0f, 1.3f, 0f), new Vector3(2.2f, 2.6f, 2.2f));
                BuildStationGeometry(visualRoot.transform, def, false);
            }
            else
            {
                // Every category other than the two above lands here. The aim box spans Y 0 to 2.3
                // on a 1.9 footprint.
                EnsureAimAndDamageCollider(bodyObj, new Vector3(0f, 1.15f, 0f), new Vector3(1.9f, 2.3f, 1.9f));
                BuildTurretGeometry(visualRoot.transform, def, false);
            }
        }

        /// <summary>
        /// Adds the StructureAimCollider box at most once per body but resizes hurtboxes on every
        /// call. A later call with a different size therefore changes the hurtboxes while the first
        /// aim box keeps its original size.
        /// </summary>
        private static void EnsureAimAndDamageCollider(GameObject bodyObj, Vector3 localCenter, Vector3 size)
        {
            if (bodyObj.transform.Find("StructureAimCollider") == null)
            {
                GameObject box = new GameObject("StructureAimCollider");
                box.transform.SetParent(bodyObj.transform, false);
                box.transform.localPosition = localCenter;
                box.transform.localRotation = Quaternion.identity;
                // This box is on the Default layer, while the block and trap blockers below use
                // the world layer.
                box.layer = LayerIndex.defaultLayer.intVal;
                BoxCollider col = box.AddComponent<BoxCollider>();
                col.size = size;
                col.center = Vector3.zero;
            }
            ExpandHurtBoxes(bodyObj, size);
        }

        /// <summary>
        /// Adds world-layer boxes that match each block or trap's visible shape and sizes the
        /// hurtboxes from the main box. Ids without a case add nothing. There is no duplicate
        /// check, so each call adds a full new set of blockers; ApplyStructureVisualsAndColliders
        /// reaches this only on its first build.
        /// </summary>
        public static void SetupBlockOrTrapCollidersOnly(GameObject bodyObj, BuildableDef def)
        {
            if (bodyObj == null || def == null) return;

            Vector3 physSize = Vector3.zero;
            Vector3 centerOffset = Vector3.zero;
            Quaternion rot = Quaternion.identity;

            // In most cases the box is centred at half its height so that it rests on local Y 0.
            // For example, the LightBarricade box is 1.4 tall and centred at 0.7.
            switch (def.Id)
            {
                case BuildableId.LightBarricade:
                    centerOffset = new Vector3(0f, 0.7f, 0f); physSize = new Vector3(3f, 1.4f, 0.7f);
                    AddWorldColliderAndHurtBox(bodyObj, centerOffset, physSize, rot);
                    break;
                case BuildableId.WallBlock:
                    centerOffset = new Vector3(0f, 1.6f, 0f); physSize = new Vector3(3.2f, 3.2f, 0.7f);
                    AddWorldColliderAndHurtBox(bodyObj, centerOffset, physSize, rot);
                    break;
                case BuildableId.HighWallBlock:
                    centerOffset = new Vector3(0f, 2.9f, 0f); physSize = new Vector3(3.4f, 5.8f, 0.85f);
                    AddWorldColliderAndHurtBox(bodyObj, centerOffset, physSize, rot);
                    break;
                case BuildableId.LongWallBlock:
                    centerOffset = new Vector3(0f, 1.6f, 0f); physSize = new Vector3(7f, 3.2f, 0.75f);
                    AddWorldColliderAndHurtBox(bodyObj, centerOffset, physSize, rot);
                    break;
                case BuildableId.PillarBlock:
                    centerOffset = new Vector3(0f, 2.75f, 0f); physSize = new Vector3(1.35f, 5.5f, 1.35f);
                    AddWorldColliderAndHurtBox(bodyObj, centerOffset, physSize, rot);
                    break;
                case BuildableId.WindowBlock:
                    centerOffset = new Vector3(0f, 0.6f, 0f); physSize = new Vector3(3.4f, 1.2f, 0.7f);
                    AddWorldColliderAndHurtBox(bodyObj, centerOffset, physSize, rot);
                    // The window uses four blockers: a sill up to Y 1.2, a lintel from 2.4 to 3.2,
                    // and two posts at x ±1.25 that are 0.9 wide. Their inner edges at ±0.8 leave
                    // an open gap 1.6 wide and 1.2 high.
                    AddExtraWorldCollider(bodyObj, new Vector3(0f, 2.8f, 0f), new Vector3(3.4f, 0.8f, 0.7f), rot);
                    AddExtraWorldCollider(bodyObj, new Vector3(-1.25f, 1.8f, 0f), new Vector3(0.9f, 1.2f, 0.7f), rot);
                    AddExtraWorldCollider(bodyObj, new Vector3(1.25f, 1.8f, 0f), new Vector3(0.9f, 1.2f, 0.7f), rot);
                    // Replaces the hurtbox size just set from the sill with the whole window's
                    // extent. Box hurtboxes become 3.91 by 3.68 by 1.035 rather than covering only
                    // the sill.
                    ExpandHurtBoxes(bodyObj, new Vector3(3.4f, 3.2f, 0.9f));
                    break;
                case BuildableId.DoorBlock:
                    centerOffset = new Vector3(0f, 1.6f, 0f); physSize = new Vector3(3.4f, 3.2f, 0.7f);
                    // Renaming the full-opening blocker to DoorWorldBlocker sets it apart from the
                    // two jamb blockers, which keep the name BarricadeExtraBlocker.
                    AddWorldColliderAndHurtBox(bodyObj, centerOffset, physSize, rot).name = "DoorWorldBlocker";
                    AddExtraWorldCollider(bodyObj, new Vector3(-1.45f, 1.6f, 0f), new Vector3(0.55f, 3.2f, 0.8f), rot);
                    AddExtraWorldCollider(bodyObj, new Vector3(1.45f, 1.6f, 0f), new Vector3(0.55f, 3.2f, 0.8f), rot);
                    break;
                case BuildableId.RampBlock:
                    // A -28 degree pitch about X tilts the slab into a ramp. The RampBlock visual
                    // uses the same rotation and centre, so the collider lies on the drawn
                    // surface; Ramp60Block below does the same with -60.
                    rot = Quaternion.Euler(-28f, 0f, 0f);
                    centerOffset = new Vector3(0f, 1.05f, 0f); physSize = new Vector3(3.2f, 0.45f, 4.2f);
                    AddWorldColliderAndHurtBox(bodyObj, centerOffset, physSize, rot);
                    break;
                case BuildableId.Ramp60Block:
                    rot = Quaternion.Euler(-60f, 0f, 0f);
                    centerOffset = new Vector3(0f, 1.95f, 0f); physSize = new Vector3(3.2f, 0.45f, 4.5f);
                    AddWorldColliderAndHurtBox(bodyObj, centerOffset, physSize, rot);
                    break;
                case BuildableId.HeavyBlock:
                    centerOffset = new Vector3(0f, 1.3f, 0f); physSize = new Vector3(2.6f, 2.6f, 2.6f);
                    AddWorldColliderAndHurtBox(bodyObj, centerOffset, physSize, rot);
                    break;
                case BuildableId.SpikePlatform:
                    centerOffset = new Vector3(0f, 0.15f, 0f); physSize = new Vector3(3.4f, 0.35f, 3.4f);
                    AddWorldColliderAndHurtBox(bodyObj, centerOffset, physSize, rot);
                    break;
                case BuildableId.SpringTrap:
                    centerOffset = new Vector3(0f, 0.2f, 0f); physSize = new Vector3(2.8f, 0.45f, 2.8f);
                    AddWorldColliderAndHurtBox(bodyObj, centerOffset, physSize, rot);
                    break;
            }
        }

        /// <summary>
        /// Adds a dashed ground ring for the four station ids listed; any other id gets no ring.
        /// def is read without a null check. The ring is a child of visualRoot, so it follows the
        /// station's position, rotation and scale.
        /// </summary>
        public static void AttachStationRadiusIndicatorIfNeeded(Transform visualRoot, BuildableDef def)
        {
            if (def.Id == BuildableId.MoneyGenerator)
            {
                CreateGroundRadiusOutline(visualRoot, 8f, new Color(1f, 0.85f, 0.15f));
            }
            else if (def.Id == BuildableId.HealStation)
            {
                CreateGroundRadiusOutline(visualRoot, 12f, new Color(0.2f, 1f, 0.45f));
            }
            else if (def.Id == BuildableId.RepairStation)
            {
                CreateGroundRadiusOutline(visualRoot, 14f, new Color(0.2f, 0.68f, 1f));
            }
            else if (def.Id == BuildableId.DroneStation)
            {
                CreateGroundRadiusOutline(visualRoot, 10f, new Color(0.35f, 0.75f, 0.95f));
            }
        }

        /// <summary>
        /// Builds the visible parts for one block or trap id under visualRoot. Unless
        /// isGhostPreview is true, it then adds the matching colliders to bodyObj. In a ghost
        /// preview bodyObj is never touched, and part positions largely match the collider table,
        /// so the preview shows the shape that will collide.
        /// </summary>
        public static void BuildBlockOrTrapGeometry(GameObject bodyObj, Transform visualRoot, BuildableDef def, bool isGhostPreview)
        {
            // Makes three new materials on every call, even when an id uses only some of them.
            Material themeMat = CreateSolidMaterial(def.ThemeColor);
            Material glowMat = CreateGlowingMaterial(def.ThemeColor, 1.6f);
            Material darkMetalMat = CreateSolidMaterial(new Color(0.22f, 0.26f, 0.32f));

            switch (def.Id)
            {
                case BuildableId.LightBarricade:
                    CreateBoxPart(visualRoot, new Vector3(0f, 0.7f, 0f), new Vector3(3f, 1.4f, 0.7f), Quaternion.identity, themeMat);
                    // The glow strip is slightly wider and deeper than the body (3.05 by 0.75
                    // against 3 by 0.7), so it pokes out past the body's faces and stays visible.
                    CreateBoxPart(visualRoot, new Vector3(0f, 1.25f, 0f), new Vector3(3.05f, 0.18f, 0.75f), Quaternion.identity, glowMat);
                    break;
                case BuildableId.WallBlock:
                    CreateBoxPart(visualRoot, new Vector3(0f, 1.6f, 0f), new Vector3(3.2f, 3.2f, 0.7f), Quaternion.identity, themeMat);
                    CreateBoxPart(visualRoot, new Vector3(0f, 2.8f, 0f), new Vector3(3.25f, 0.2f, 0.75f), Quaternion.identity, glowMat);
                    break;
                case BuildableId.HighWallBlock:
                    // Body uses Y-center 2.9; world collider spans Y∈[0,5.8] (local).
                    CreateBoxPart(visualRoot, new Vector3(0f, 2.9f, 0f), new Vector3(3.4f, 5.8f, 0.8f), Quaternion.identity, themeMat);
                    CreateBoxPart(visualRoot, new Vector3(-1.35f, 2.9f, 0f), new Vector3(0.35f, 5.85f, 0.92f), Quaternion.identity, darkMetalMat);
                    CreateBoxPart(visualRoot, new Vector3(1.35f, 2.9f, 0f), new Vector3(0.35f, 5.85f, 0.92f), Quaternion.identity, darkMetalMat);
                    CreateBoxPart(visualRoot, new Vector3(0f, 2.85f, 0f), new Vector3(3.45f, 0.18f, 0.86f), Quaternion.identity, glowMat);
                    CreateBoxPart(visualRoot, new Vector3(0f, 5.45f, 0f), new Vector3(3.45f, 0.22f, 0.86f), Quaternion.identity, glowMat);
                    break;
                case BuildableId.LongWallBlock:
                    CreateBoxPart(visualRoot, new Vector3(0f, 1.6f, 0f), new Vector3(7f, 3.2f, 0.75f), Quaternion.identity, themeMat);
                    CreateBoxPart(visualRoot, new Vector3(0f, 2.8f, 0f), new Vector3(7.05f, 0.22f, 0.8f), Quaternion.identity, glowMat);
                    break;
                case BuildableId.PillarBlock:
                    // Body center Y 2.75; hurtbox/collider spans Y∈[0,5.5].
                    CreateBoxPart(visualRoot, new Vector3(0f, 0.25f, 0f), new Vector3(1.55f, 0.5f, 1.55f), Quaternion.identity, darkMetalMat);
                    CreateBoxPart(visualRoot, new Vector3(0f, 2.75f, 0f), new Vector3(1.15f, 5f, 1.15f), Quaternion.identity, themeMat);
                    CreateBoxPart(visualRoot, new Vector3(0f, 5.25f, 0f), new Vector3(1.55f, 0.5f, 1.55f), Quaternion.identity, darkMetalMat);
                    CreateBoxPart(visualRoot, new Vector3(0f, 1.5f, 0f), new Vector3(1.25f, 0.18f, 1.25f), Quaternion.identity, glowMat);
                    CreateBoxPart(visualRoot, new Vector3(0f, 4f, 0f), new Vector3(1.25f, 0.18f, 1.25f), Quaternion.identity, glowMat);
                    break;
                case BuildableId.WindowBlock:
                    CreateBoxPart(visualRoot, new Vector3(0f, 0.6f, 0f), new Vector3(3.4f, 1.2f, 0.7f), Quaternion.identity, themeMat);
                    CreateBoxPart(visualRoot, new Vector3(0f, 2.8f, 0f), new Vector3(3.4f, 0.8f, 0.7f), Quaternion.identity, themeMat);
                    CreateBoxPart(visualRoot, new Vector3(-1.25f, 1.8f, 0f), new Vector3(0.9f, 1.2f, 0.7f), Quaternion.identity, themeMat);
                    CreateBoxPart(visualRoot, new Vector3(1.25f, 1.8f, 0f), new Vector3(0.9f, 1.2f, 0.7f), Quaternion.identity, themeMat);
                    break;
                case BuildableId.DoorBlock:
                    Material doorLeafMat = CreateSolidMaterial(new Color(0.22f, 0.3f, 0.38f));
                    CreateBoxPart(visualRoot, new Vector3(-1.45f, 1.6f, 0f), new Vector3(0.55f, 3.2f, 0.8f), Quaternion.identity, themeMat);
                    CreateBoxPart(visualRoot, new Vector3(1.45f, 1.6f, 0f), new Vector3(0.55f, 3.2f, 0.8f), Quaternion.identity, themeMat);
                    CreateBoxPart(visualRoot, new Vector3(0f, 3f, 0f), new Vector3(3.45f, 0.42f, 0.82f), Quaternion.identity, themeMat);
                    // The status light, both leaves and the centre lock are separate named
                    // objects, so each can be found by name apart from the frame.
                    CreateBoxPart(visualRoot, new Vector3(0f, 3f, 0f), new Vector3(1.5f, 0.14f, 0.86f), Quaternion.identity, glowMat).name = "DoorStatusLight";
                    // Each leaf is an empty pivot at (±0.6, 1.4), and its parts are placed
                    // relative to that pivot, so moving the pivot moves the whole leaf. The glow
                    // edge sits at +0.52 on the left leaf and -0.52 on the right, which puts both
                    // on the inner edges that meet near x = 0.
                    GameObject leftLeaf = new GameObject("DoorLeftLeaf"); leftLeaf.transform.SetParent(visualRoot, false); leftLeaf.transform.localPosition = new Vector3(-0.6f, 1.4f, 0f);
                    CreateBoxPart(leftLeaf.transform, Vector3.zero, new Vector3(1.18f, 2.76f, 0.34f), Quaternion.identity, doorLeafMat);
                    CreateBoxPart(leftLeaf.transform, new Vector3(0.52f, 0f, 0f), new Vector3(0.1f, 2.66f, 0.38f), Quaternion.identity, glowMat);
                    CreateBoxPart(leftLeaf.transform, new Vector3(-0.15f, 0.5f, 0f), new Vector3(0.65f, 0.14f, 0.37f), Quaternion.identity, themeMat);
                    CreateBoxPart(leftLeaf.transform, new Vector3(-0.15f, -0.5f, 0f), new Vector3(0.65f, 0.14f, 0.37f), Quaternion.identity, themeMat);
                    GameObject rightLeaf = new GameObject("DoorRightLeaf"); rightLeaf.transform.SetParent(visualRoot, false); rightLeaf.transform.localPosition = new Vector3(0.6f, 1.4f, 0f);
                    CreateBoxPart(rightLeaf.transform, Vector3.zero, new Vector3(1.18f, 2.76f, 0.34f), Quaternion.identity, doorLeafMat);
                    CreateBoxPart(rightLeaf.transform, new Vector3(-0.52f, 0f, 0f), new Vector3(0.1f, 2.66f, 0.38f), Quaternion.identity, glowMat);
                    CreateBoxPart(rightLeaf.transform, new Vector3(0.15f, 0.5f, 0f), new Vector3(0.65f, 0.14f, 0.37f), Quaternion.identity, themeMat);
                    CreateBoxPart(rightLeaf.transform, new Vector3(0.15f, -0.5f, 0f), new Vector3(0.65f, 0.14f, 0.37f), Quaternion.identity, themeMat);
                    // Turning the cylinder 90 degrees about X points its axis along Z, so the lock
                    // is a flat disc facing front and back.
                    CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 1.4f, 0f), new Vector3(0.46f, 0.22f, 0.46f), Quaternion.Euler(90f, 0f, 0f), glowMat).name = "DoorCenterLock";
                    break;
                case BuildableId.RampBlock:
                    Quaternion rampRot = Quaternion.Euler(-28f, 0f, 0f);
                    CreateBoxPart(visualRoot, new Vector3(0f, 1.05f, 0f), new Vector3(3.2f, 0.45f, 4.2f), rampRot, themeMat);
                    break;
                case BuildableId.Ramp60Block:
                    Quaternion ramp60Rot = Quaternion.Euler(-60f, 0f, 0f);
                    CreateBoxPart(visualRoot, new Vector3(0f, 1.95f, 0f), new Vector3(3.2f, 0.42f, 4.5f), ramp60Rot, themeMat);
                    CreateBoxPart(visualRoot, new Vector3(-1.48f, 2.05f, 0f), new Vector3(0.18f, 0.58f, 4.55f), ramp60Rot, glowMat);
                    CreateBoxPart(visualRoot, new Vector3(1.48f, 2.05f, 0f), new Vector3(0.18f, 0.58f, 4.55f), ramp60Rot, glowMat);
                    // A pitch of -60 about X raises the slab's +Z end, and this upright plate at Z
                    // 0.95 stands beneath that end. Only the slab has a collider.
                    CreateBoxPart(visualRoot, new Vector3(0f, 1.75f, 0.95f), new Vector3(2.8f, 3.5f, 0.35f), Quaternion.identity, darkMetalMat);
                    break;
                case BuildableId.HeavyBlock:
                    CreateBoxPart(visualRoot, new Vector3(0f, 1.3f, 0f), new Vector3(2.6f, 2.6f, 2.6f), Quaternion.identity, themeMat);
                    CreateBoxPart(visualRoot, new Vector3(0f, 2.4f, 0f), new Vector3(2.68f, 0.25f, 2.68f), Quaternion.identity, glowMat);
                    break;
                case BuildableId.SpikePlatform:
                    CreateBoxPart(visualRoot, new Vector3(0f, 0.12f, 0f), new Vector3(3.4f, 0.24f, 3.4f), Quaternion.identity, themeMat);
                    // Lays out a 3 by 3 grid of spikes one unit apart, with x and z each taking
                    // -1, 0 and 1, for nine spikes. Each spike is yawed 45 degrees.
                    for (int x = -1; x <= 1; x++)
                    {
                        for (int z = -1; z <= 1; z++)
                        {
                            CreateBoxPart(visualRoot, new Vector3(x, 0.4f, z), new Vector3(0.25f, 0.55f, 0.25f), Quaternion.Euler(0f, 45f, 0f), glowMat);
                        }
                    }
                    break;
                case BuildableId.SpringTrap:
                    CreateBoxPart(visualRoot, new Vector3(0f, 0.15f, 0f), new Vector3(2.8f, 0.3f, 2.8f), Quaternion.identity, themeMat);
                    CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 0.35f, 0f), new Vector3(2.2f, 0.15f, 2.2f), Quaternion.identity, glowMat);
                    break;
            }

            // Ghost previews stop after the visuals. A real build also adds the world blockers and
            // hurtbox sizing.
            if (!isGhostPreview)
            {
                SetupBlockOrTrapCollidersOnly(bodyObj, def);
            }
        }

        /// <summary>
        /// Builds a shared base, then a rotating head pivot with per-id parts and a muzzle marker
        /// under visualRoot. Ids without a case get only the base, the empty pivot and the marker
        /// at its default spot.
        /// </summary>
        public static void BuildTurretGeometry(Transform visualRoot, BuildableDef def, bool isGhostPreview)
        {
            Material darkMat = CreateSolidMaterial(new Color(0.16f, 0.19f, 0.23f));
            Material steelMat = CreateSolidMaterial(new Color(0.26f, 0.30f, 0.36f));
            // The housing mixes only 45 percent of def.ThemeColor into grey, while the glow
            // material uses the full colour at emission 2.4.
            Material themeMat = CreateSolidMaterial(Color.Lerp(new Color(0.22f,0.26f,0.32f), def.ThemeColor, 0.45f));
            Material glowMat = CreateGlowingMaterial(def.ThemeColor, 2.4f);

            // SHARED BASE
            CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 0.12f, 0f), new Vector3(1.55f, 0.12f, 1.55f), Quaternion.identity, darkMat);
            // Four spokes sit at 45, 135, 225 and 315 degrees on a 0.65 radius. The -(angle) yaw
            // points each box's long local X outward along its spoke, and the 25 degree roll about
            // Z lifts the outer end. For example, i = 0 gives a position of about (0.46, 0.22,
            // 0.46).
            for (int i = 0; i < 4; i++)
            {
                float angle = (i * 90f + 45f) * Mathf.Deg2Rad;
                Vector3 spokePos = new Vector3(Mathf.Cos(angle) * 0.65f, 0.22f, Mathf.Sin(angle) * 0.65f);
                Quaternion spokeRot = Quaternion.Euler(0f, -(i * 90f + 45f), 25f);
                CreateBoxPart(visualRoot, spokePos, new Vector3(0.45f, 0.18f, 0.22f), spokeRot, steelMat);
            }
            CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 0.62f, 0f), new Vector3(0.62f, 0.45f, 0.62f), Quaternion.identity, steelMat);
            CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 0.95f, 0f), new Vector3(0.78f, 0.08f, 0.78f), Quaternion.identity, glowMat);

            // TURRET HEAD GIMBAL & UNIQUE VISUAL ATTACHMENTS
            GameObject headGimbal = new GameObject("TurretRotatingHead");
            // An empty pivot at Y 1.02, just above the glow ring. Every head part and the muzzle
            // marker are its children, so rotating this one object turns the whole head and
            // carries the muzzle with it.
            headGimbal.transform.SetParent(visualRoot, false);
            headGimbal.transform.localPosition = new Vector3(0f, 1.02f, 0f);
            headGimbal.transform.localRotation = Quaternion.identity;
            Transform headTransform = headGimbal.transform;

            // Muzzle point marker, repositioned per turret type below
            GameObject muzzlePoint = new GameObject("TurretMuzzlePoint");
            muzzlePoint.transform.SetParent(headTransform, false);
            // The default muzzle spot is 1.35 ahead of the head pivot. Each case below moves it to
            // its own weapon tip, and ids without a case keep this default.
            muzzlePoint.transform.localPosition = new Vector3(0f, 0.3f, 1.35f);
            muzzlePoint.transform.localRotation = Quaternion.identity;

            switch (def.Id)
            {
                case BuildableId.MachineGunTurret:
                    // Gatling multi-barrel array
                    CreateBoxPart(headTransform, new Vector3(0f, 0.3f, -0.08f), new Vector3(0.95f, 0.62f, 1.15f), Quaternion.identity, themeMat);
                    CreateBoxPart(headTransform, new Vector3(0.62f, 0.26f, -0.05f), new Vector3(0.35f, 0.45f, 0.65f), Quaternion.identity, darkMat);
                    CreateBoxPart(headTransform, new Vector3(0.63f, 0.5f, -0.05f), new Vector3(0.28f, 0.06f, 0.55f), Quaternion.identity, glowMat);

                    // Barrel assembly
                    GameObject gatlingCluster = new GameObject("GatlingBarrelCluster");
                    gatlingCluster.transform.SetParent(headTransform, false);
                    gatlingCluster.transform.localPosition = new Vector3(0f, 0.3f, 0.65f);
                    // Rotating 90 degrees about X lays each cylinder's length along forward Z. A Y
                    // scale of 0.25 on the 2-unit cylinder gives a hub 0.5 long.
                    CreatePrimitivePart(PrimitiveType.Cylinder, gatlingCluster.transform, Vector3.zero, new Vector3(0.46f, 0.25f, 0.46f), Quaternion.Euler(90f, 0f, 0f), darkMat);
                    CreatePrimitivePart(PrimitiveType.Cylinder, gatlingCluster.transform, new Vector3(0f, 0f, 0.5f), new Vector3(0.44f, 0.06f, 0.44f), Quaternion.Euler(90f, 0f, 0f), glowMat);
                    // Six barrels at 60 degree steps on a 0.13 ring around the forward axis. Each
                    // is 1.1 long and centred 0.4 ahead of the cluster, so its tip reaches head Z
                    // 0.65 + 0.95 = 1.6, just behind the muzzle marker at 1.62.
                    for (int i = 0; i < 6; i++)
                    {
                        float a = i * 60f * Mathf.Deg2Rad;
                        Vector3 barrelPos = new Vector3(Mathf.Cos(a) * 0.13f, Mathf.Sin(a) * 0.13f, 0.4f);
                        CreatePrimitivePart(PrimitiveType.Cylinder, gatlingCluster.transform, barrelPos, new Vector3(0.07f, 0.55f, 0.07f), Quaternion.Euler(90f, 0f, 0f), steelMat);
                    }
                    // Visor
                    CreateBoxPart(headTransform, new Vector3(0f, 0.7f, 0.1f), new Vector3(0.32f, 0.22f, 0.35f), Quaternion.identity, darkMat);
                    CreatePrimitivePart(PrimitiveType.Sphere, headTransform, new Vector3(0f, 0.72f, 0.28f), new Vector3(0.18f, 0.18f, 0.18f), Quaternion.identity, glowMat);
                    muzzlePoint.transform.localPosition = new Vector3(0f, 0.3f, 1.62f);
                    break;

                case BuildableId.FlameTurret:
                    // Twin pilot pipes and armored furnace chamber
                    CreateBoxPart(headTransform, new Vector3(0f, 0.3f, 0f), new Vector3(1.05f, 0.68f, 1.1f), Quaternion.identity, themeMat);
                    // side takes -1 and then +1, mirroring each pilot pipe to the left and right.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 pilotPos = new Vector3(side * 0.68f, 0.33f, -0.15f);
                        CreatePrimitivePart(PrimitiveType.Capsule, headTransform, pilotPos, new Vector3(0.42f, 0.52f, 0.42f), Quaternion.Euler(15f, 0f, 0f), glowMat);
                        CreatePrimitivePart(PrimitiveType.Cylinder, headTransform, pilotPos + new Vector3(0f,0.1f,0f), new Vector3(0.45f, 0.12f, 0.45f), Quaternion.Euler(15f, 0f, 0f), darkMat);
                    }
                    // Forward fuel burner pipe
                    CreatePrimitivePart(PrimitiveType.Cylinder, headTransform, new Vector3(0f, 0.28f, 0.85f), new Vector3(0.48f, 0.42f, 0.48f), Quaternion.Euler(90f, 0f, 0f), darkMat);
                    CreatePrimitivePart(PrimitiveType.Cylinder, headTransform, new Vector3(0f, 0.28f, 1.28f), new Vector3(0.56f, 0.12f, 0.56f), Quaternion.Euler(90f, 0f, 0f), steelMat);
                    CreatePrimitivePart(PrimitiveType.Sphere, headTransform, new Vector3(0f, 0.06f, 1.38f), new Vector3(0.24f, 0.24f, 0.24f), Quaternion.identity, glowMat);
                    // The end ring is 0.24 long and centred at Z 1.28, so it spans 1.16 to 1.40,
                    // and the muzzle marker sits just beyond it at 1.42.
                    muzzlePoint.transform.localPosition = new Vector3(0f, 0.28f, 1.42f);
                    break;

                case BuildableId.TeslaTurret:
                    // Tesla coil base plate
                    CreatePrimitivePart(PrimitiveType.Cylinder, headTransform, new Vector3(0f, 0.13f, 0f), new Vector3(1.1f, 0.22f, 1.1f), Quaternion.identity, themeMat);
                    // Vacuum tube spine
                    CreatePrimitivePart(PrimitiveType.Cylinder, headTransform, new Vector3(0f, 0.83f, 0f), new Vector3(0.32f, 0.65f, 0.32f), Quaternion.identity, darkMat);
                    // Glowing discharge rings
                    for (int i = 0; i < 3; i++)
                    {
                        // Each ring is 0.32 higher and 0.16 narrower than the one before. For i =
                        // 0, 1 and 2 the heights are 0.46, 0.78 and 1.10 and the diameters 1.05,
                        // 0.89 and 0.73, a tapering stack.
                        float yPos = 0.46f + (i * 0.32f);
                        float size = 1.05f - (i * 0.16f);
                        CreatePrimitivePart(PrimitiveType.Cylinder, headTransform, new Vector3(0f, yPos, 0f), new Vector3(size, 0.05f, size), Quaternion.identity, glowMat);
                    }
                    // Central conductive sphere
                    CreatePrimitivePart(PrimitiveType.Sphere, headTransform, new Vector3(0f, 1.53f, 0f), new Vector3(0.72f, 0.72f, 0.72f), Quaternion.identity, glowMat);
                    // Front conductor probe
                    CreatePrimitivePart(PrimitiveType.Cylinder, headTransform, new Vector3(0f, 0.65f, 0.55f), new Vector3(0.22f, 0.45f, 0.22f), Quaternion.Euler(90f, 0f, 0f), steelMat);
                    CreatePrimitivePart(PrimitiveType.Sphere, headTransform, new Vector3(0f, 0.65f, 1.02f), new Vector3(0.34f, 0.34f, 0.34f), Quaternion.identity, glowMat);
                    // Radial static lighting prongs
                    for (int i = 0; i < 4; i++)
                    {
                        // Four prongs at 90 degree steps on a 0.48 radius. The -i*90 yaw keeps
                        // each box's local X pointing outward, so the -15 degree roll tips every
                        // prong's top outward by the same amount.
                        float a = i * 90f * Mathf.Deg2Rad;
                        Vector3 prongPos = new Vector3(Mathf.Cos(a) * 0.48f, 0.93f, Mathf.Sin(a) * 0.48f);
                        CreateBoxPart(headTransform, prongPos, new Vector3(0.1f, 0.95f, 0.1f), Quaternion.Euler(0f, -i * 90f, -15f), steelMat);
                    }
                    // The muzzle marker sits at the centre of the top sphere, not at the front
                    // probe.
                    muzzlePoint.transform.localPosition = new Vector3(0f, 1.53f, 0f);
                    break;

                case BuildableId.RocketTurret:
                    // Twin rocket tubes with exhaust glow points
                    CreateBoxPart(headTransform, new Vector3(0f, 0.33f, 0f), new Vector3(0.75f, 0.55f, 0.85f), Quaternion.identity, steelMat);
                    // Each side has one tilted tube carrying a 2 by 2 set of exhaust spheres. The
                    // spheres sit 0.58 ahead of the tube centre, near the front face at 0.625,
                    // offset ±0.14 with a 0.08 lift, for eight spheres in all.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 tubePos = new Vector3(side * 0.72f, 0.43f, 0.05f);
                        Quaternion tubeRot = Quaternion.Euler(-8f, 0f, 0f);
                        CreateBoxPart(headTransform, tubePos, new Vector3(0.58f, 0.62f, 1.25f), tubeRot, themeMat);
                        // Exhaust nozzle glow points
                        for (int dx = -1; dx <= 1; dx += 2)
                        {
                            for (int dy = -1; dy <= 1; dy += 2)
                            {
                                Vector3 exhaustPos = tubePos + new Vector3(dx*0.14f, dy*0.14f + 0.08f, 0.58f);
                                CreatePrimitivePart(PrimitiveType.Sphere, headTransform, exhaustPos, new Vector3(0.18f, 0.18f, 0.18f), Quaternion.identity, glowMat);
                            }
                        }
                    }
                    // Radar sensor mast
                    CreatePrimitivePart(PrimitiveType.Cylinder, headTransform, new Vector3(0f, 0.76f, -0.1f), new Vector3(0.14f, 0.22f, 0.14f), Quaternion.identity, darkMat);
                    CreateBoxPart(headTransform, new Vector3(0f, 1.0f, -0.1f), new Vector3(0.85f, 0.22f, 0.12f), Quaternion.Euler(15f, 0f, 0f), glowMat);
                    muzzlePoint.transform.localPosition = new Vector3(0f, 0.48f, 0.95f);
                    break;

                case BuildableId.MortarTurret:
                    // Dual arms holding a tilted mortar barrel cradle
                    CreateBoxPart(headTransform, new Vector3(-0.52f, 0.35f, -0.05f), new Vector3(0.24f, 0.75f, 1.15f), Quaternion.identity, themeMat);
                    CreateBoxPart(headTransform, new Vector3(0.52f, 0.35f, -0.05f), new Vector3(0.24f, 0.75f, 1.15f), Quaternion.identity, themeMat);
                    CreateBoxPart(headTransform, new Vector3(0f, 0.15f, -0.1f), new Vector3(1.1f, 0.25f, 1.05f), Quaternion.identity, darkMat);

                    // The barrel, glow ring and base ring share one 42 degree pitch, so they line
                    // up as a single raised barrel. The muzzle marker at (0, 1.32, 0.68) sits just
                    // past the glow ring at (0, 1.18, 0.56).
                    Quaternion mortarArcTilt = Quaternion.Euler(42f, 0f, 0f);
                    CreatePrimitivePart(PrimitiveType.Sphere, headTransform, new Vector3(0f, 0.32f, -0.25f), new Vector3(0.76f, 0.76f, 0.76f), Quaternion.identity, darkMat);
                    CreatePrimitivePart(PrimitiveType.Cylinder, headTransform, new Vector3(0f, 0.78f, 0.22f), new Vector3(0.68f, 0.72f, 0.68f), mortarArcTilt, steelMat);
                    CreatePrimitivePart(PrimitiveType.Cylinder, headTransform, new Vector3(0f, 1.18f, 0.56f), new Vector3(0.78f, 0.12f, 0.78f), mortarArcTilt, glowMat);
                    CreatePrimitivePart(PrimitiveType.Cylinder, headTransform, new Vector3(0f, 0.52f, 0.02f), new Vector3(0.74f, 0.08f, 0.74f), mortarArcTilt, themeMat);
                    // Twin eye lenses
                    CreatePrimitivePart(PrimitiveType.Sphere, headTransform, new Vector3(-0.28f, 0.35f, -0.65f), new Vector3(0.32f, 0.32f, 0.32f), Quaternion.identity, glowMat);
                    CreatePrimitivePart(PrimitiveType.Sphere, headTransform, new Vector3(0.28f, 0.35f, -0.65f), new Vector3(0.32f, 0.32f, 0.32f), Quaternion.identity, glowMat);
                    muzzlePoint.transform.localPosition = new Vector3(0f, 1.32f, 0.68f);
                    break;

                case BuildableId.LaserTurret:
                    // Optics housing with side rails
                    CreateBoxPart(headTransform, new Vector3(0f, 0.36f, -0.15f), new Vector3(0.88f, 0.65f, 1.15f), Quaternion.identity, themeMat);
                    CreateBoxPart(headTransform, new Vector3(-0.22f, 0.36f, 0.75f), new Vector3(0.12f, 0.24f, 1.35f), Quaternion.identity, darkMat);
                    CreateBoxPart(headTransform, new Vector3(0.22f, 0.36f, 0.75f), new Vector3(0.12f, 0.24f, 1.35f), Quaternion.identity, darkMat);
                    // Optical lens concentric tubes
                    CreatePrimitivePart(PrimitiveType.Cylinder, headTransform, new Vector3(0f, 0.36f, 0.75f), new Vector3(0.22f, 0.68f, 0.22f), Quaternion.Euler(90f, 0f, 0f), glowMat);
                    // Places three glow rings along the lens tube at Z 0.45, 0.83 and 1.21, each
                    // 0.38 apart.
                    for (int i = 0; i < 3; i++) CreatePrimitivePart(PrimitiveType.Cylinder, headTransform, new Vector3(0f, 0.36f, 0.45f + (i * 0.38f)), new Vector3(0.48f, 0.04f, 0.48f), Quaternion.Euler(90f, 0f, 0f), glowMat);
                    // Focusing reflector prism
                    CreateBoxPart(headTransform, new Vector3(0f, 0.96f, -0.15f), new Vector3(0.38f, 0.38f, 0.38f), Quaternion.Euler(45f, 45f, 0f), glowMat);
                    muzzlePoint.transform.localPosition = new Vector3(0f, 0.36f, 1.48f);
                    break;
            }
        }

        /// <summary>
        /// Builds a shared three-layer deck and then per-id station parts. Ids without a case get
        /// only the deck. A non-ghost build also adds the ground radius ring.
        /// </summary>
        public static void BuildStationGeometry(Transform visualRoot, BuildableDef def, bool isGhostPreview)
        {
            Material darkMat = CreateSolidMaterial(new Color(0.18f, 0.21f, 0.26f));
            Material steelMat = CreateSolidMaterial(new Color(0.28f, 0.33f, 0.4f));
            // Uses a half-and-half blend of grey and theme colour, slightly stronger than the
            // turret's 45 percent.
            Material themeMat = CreateSolidMaterial(Color.Lerp(new Color(0.22f,0.26f,0.32f), def.ThemeColor, 0.5f));
            Material glowMat = CreateGlowingMaterial(def.ThemeColor, 2.3f);

            // Shared base deck
            CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 0.12f, 0f), new Vector3(2.3f, 0.12f, 2.3f), Quaternion.identity, darkMat);
            CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 0.28f, 0f), new Vector3(1.85f, 0.1f, 1.85f), Quaternion.identity, steelMat);
            CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 0.39f, 0f), new Vector3(1.55f, 0.04f, 1.55f), Quaternion.identity, glowMat);

            switch (def.Id)
            {
                case BuildableId.HealStation:
                    // Four tilted structural pillars
                    for (int i = 0; i < 4; i++)
                    {
                        // Pillars sit at 90 degree steps on a 0.78 radius. The yaw keeps each
                        // local X pointing outward, so the +10 degree roll tips every pillar's top
                        // inward toward the canister.
                        float angle = i * 90f * Mathf.Deg2Rad;
                        Vector3 pillarBase = new Vector3(Mathf.Cos(angle) * 0.78f, 1.25f, Mathf.Sin(angle) * 0.78f);
                        CreateBoxPart(visualRoot, pillarBase, new Vector3(0.22f, 1.75f, 0.22f), Quaternion.Euler(0f, -i*90f, 10f), themeMat);
                    }
                    // Vertical inner pulse canister
                    CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 1.15f, 0f), new Vector3(0.65f, 0.75f, 0.65f), Quaternion.identity, glowMat);
                    // Medical cross
                    CreateBoxPart(visualRoot, new Vector3(0f, 2.45f, 0f), new Vector3(0.32f, 1.05f, 0.32f), Quaternion.identity, glowMat);
                    // Three bars along Y, X and Z share one centre, so the cross looks the same
                    // from every side.
                    CreateBoxPart(visualRoot, new Vector3(0f, 2.45f, 0f), new Vector3(1.05f, 0.32f, 0.32f), Quaternion.identity, glowMat);
                    CreateBoxPart(visualRoot, new Vector3(0f, 2.45f, 0f), new Vector3(0.32f, 0.32f, 1.05f), Quaternion.identity, glowMat);
                    break;

                case BuildableId.RepairStation:
                    // Forge core with wrench-like arms
                    CreateBoxPart(visualRoot, new Vector3(0f, 1.15f, 0f), new Vector3(0.85f, 1.5f, 0.85f), Quaternion.identity, themeMat);
                    // Wrench head visuals
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // side -1 and +1 mirror the arms, and the -side*22 roll tips each arm's
                        // top outward toward its glowing knob at x ±0.85.
                        CreateBoxPart(visualRoot, new Vector3(side * 0.65f, 1.45f, 0f), new Vector3(0.24f, 1.1f, 0.24f), Quaternion.Euler(0f, 0f, -side*22f), steelMat);
                        CreatePrimitivePart(PrimitiveType.Sphere, visualRoot, new Vector3(side * 0.85f, 2.05f, 0f), new Vector3(0.28f, 0.28f, 0.28f), Quaternion.identity, glowMat);
                    }
                    CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 2.35f, 0f), new Vector3(1.15f, 0.12f, 1.15f), Quaternion.Euler(90f,0,0), glowMat);
                    // Four copies of one bar, rolled 0, 45, 90 and 135 degrees about Z, form an
                    // eight-pointed star in the X-Y plane. This lines up with the glow disc above,
                    // which is turned to face Z.
                    for (int i = 0; i < 4; i++)
                    {
                        CreateBoxPart(visualRoot, new Vector3(0f, 2.35f, 0f), new Vector3(1.38f, 0.24f, 0.24f), Quaternion.Euler(0f, 0f, i*45f), steelMat);
                    }
                    break;

                case BuildableId.MoneyGenerator:
                    // Support spokes and top plate
                    for (int i = 0; i < 4; i++)
                    {
                        // Corner posts sit at 45, 135, 225 and 315 degrees on a 0.72 radius. They
                        // are 2 tall and centred at 1.35, so they reach Y 2.35, inside the top
                        // plate that spans 2.29 to 2.51.
                        float angle = (i * 90f + 45f) * Mathf.Deg2Rad;
                        Vector3 spokePos = new Vector3(Mathf.Cos(angle) * 0.72f, 1.35f, Mathf.Sin(angle) * 0.72f);
                        CreateBoxPart(visualRoot, spokePos, new Vector3(0.26f, 2f, 0.26f), Quaternion.identity, steelMat);
                    }
                    CreateBoxPart(visualRoot, new Vector3(0f, 2.4f, 0f), new Vector3(1.45f, 0.22f, 1.45f), Quaternion.identity, themeMat);
                    // Tilted value gem
                    CreateBoxPart(visualRoot, new Vector3(0f, 1.45f, 0f), new Vector3(0.75f, 0.75f, 0.75f), Quaternion.Euler(35f, 45f, 35f), glowMat);
                    // Surrounding power index ring disc
                    CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 1.45f, 0f), new Vector3(1.25f, 0.06f, 1.25f), Quaternion.Euler(15f, 0f, -15f), glowMat);
                    break;

                case BuildableId.DroneStation:
                    // Launch dock platform with power core
                    CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 0.85f, 0f), new Vector3(0.95f, 0.55f, 0.95f), Quaternion.identity, themeMat);
                    CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 1.48f, 0f), new Vector3(2.2f, 0.1f, 2.2f), Quaternion.identity, darkMat);
                    CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 1.59f, 0f), new Vector3(1.9f, 0.03f, 1.9f), Quaternion.identity, glowMat);
                    // Perimeter sphere sensors
                    for (int i = 0; i < 4; i++)
                    {
                        // Four sensor spheres at 90 degree steps on a 0.95 radius, just above the
                        // glow disc at 1.59.
                        float angle = i * 90f * Mathf.Deg2Rad;
                        Vector3 postPos = new Vector3(Mathf.Cos(angle) * 0.95f, 1.68f, Mathf.Sin(angle) * 0.95f);
                        CreatePrimitivePart(PrimitiveType.Sphere, visualRoot, postPos, new Vector3(0.24f, 0.24f, 0.24f), Quaternion.identity, glowMat);
                    }
                    // Control hub sensor array
                    CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 2.25f, -0.75f), new Vector3(0.1f, 0.65f, 0.1f), Quaternion.identity, steelMat);
                    CreatePrimitivePart(PrimitiveType.Sphere, visualRoot, new Vector3(0f, 2.95f, -0.75f), new Vector3(0.26f, 0.26f, 0.26f), Quaternion.identity, glowMat);
                    CreatePrimitivePart(PrimitiveType.Sphere, visualRoot, new Vector3(0f, 2.2f, 0f), new Vector3(0.55f, 0.35f, 0.55f), Quaternion.identity, glowMat);
                    CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 2.42f, 0f), new Vector3(0.95f, 0.03f, 0.14f), Quaternion.identity, steelMat);
                    CreatePrimitivePart(PrimitiveType.Cylinder, visualRoot, new Vector3(0f, 2.42f, 0f), new Vector3(0.14f, 0.03f, 0.95f), Quaternion.identity, steelMat);
                    break;
            }

            // Ghost previews get no ring. A real build adds one only for the four station ids that
            // have a radius.
            if (!isGhostPreview)
            {
                AttachStationRadiusIndicatorIfNeeded(visualRoot, def);
            }
        }

        private static GameObject CreateBoxPart(Transform parent, Vector3 localPos, Vector3 localScale, Quaternion localRot, Material mat)
        {
            return CreatePrimitivePart(PrimitiveType.Cube, parent, localPos, localScale, localRot, mat);
        }

        /// <summary>
        /// Creates the primitive and removes its collider. It then parents the part with
        /// worldPositionStays false, so localPos, localRot and localScale are all relative to
        /// parent, and assigns mat as a shared material. The part is returned so callers can rename
        /// it, as the door and lock parts are.
        /// </summary>
        private static GameObject CreatePrimitivePart(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 localScale, Quaternion localRot, Material mat)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            // Destroy is deferred, so the collider still exists until the end of this frame.
            Object.Destroy(part.GetComponent<Collider>());
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPos;
            part.transform.localRotation = localRot;
            part.transform.localScale = localScale;
            part.GetComponent<Renderer>().sharedMaterial = mat;
            return part;
        }

        /// <summary>
        /// Adds one world-layer blocker and sizes every hurtbox to the same extent. Each call
        /// creates a new child named BarricadeWorldBlocker without checking for an existing one.
        /// The object is returned so a caller can rename it.
        /// </summary>
        private static GameObject AddWorldColliderAndHurtBox(GameObject bodyObj, Vector3 localCenter, Vector3 size, Quaternion localRot)
        {
            GameObject boxObj = new GameObject("BarricadeWorldBlocker");
            boxObj.transform.SetParent(bodyObj.transform, false);
            boxObj.transform.localPosition = localCenter;
            boxObj.transform.localRotation = localRot;
            boxObj.layer = LayerIndex.world.intVal;
            BoxCollider col = boxObj.AddComponent<BoxCollider>();
            col.size = size;
            col.center = Vector3.zero;

            ExpandHurtBoxes(bodyObj, size);
            return boxObj;
        }

        /// <summary>
        /// Like AddWorldColliderAndHurtBox, but leaves hurtboxes alone, so secondary pieces do not
        /// change the hurtbox size.
        /// </summary>
        private static void AddExtraWorldCollider(GameObject bodyObj, Vector3 localCenter, Vector3 size, Quaternion localRot)
        {
            GameObject boxObj = new GameObject("BarricadeExtraBlocker");
            boxObj.transform.SetParent(bodyObj.transform, false);
            boxObj.transform.localPosition = localCenter;
            boxObj.transform.localRotation = localRot;
            boxObj.layer = LayerIndex.world.intVal;
            BoxCollider col = boxObj.AddComponent<BoxCollider>();
            col.size = size;
            col.center = Vector3.zero;
        }

        /// <summary>
        /// Makes the existing model invisible while keeping its transforms and hurtboxes. It
        /// disables the skin controller and CharacterModel, empties CharacterModel's renderer and
        /// light lists, destroys skinned and plain mesh renderers, and disables any renderer left.
        /// Both entry points call this before their visual root exists, so the new parts are never
        /// in its search.
        /// </summary>
        private static void HideVanillaTurretMesh(GameObject bodyObj)
        {
            if (bodyObj == null) return;
            ModelLocator locator = bodyObj.GetComponent<ModelLocator>();
            if (locator != null && locator.modelTransform != null)
            {
                Transform modelRoot = locator.modelTransform;

                if (modelRoot.TryGetComponent<ModelSkinController>(out var skinCtrl)) skinCtrl.enabled = false;
                if (modelRoot.TryGetComponent<CharacterModel>(out var charModel))
                {
                    // With these lists empty, CharacterModel has no renderers or lights to drive
                    // even if it is enabled again.
                    charModel.baseRendererInfos = System.Array.Empty<CharacterModel.RendererInfo>();
                    charModel.baseLightInfos = System.Array.Empty<CharacterModel.LightInfo>();
                    charModel.enabled = false;
                }

                // Passing true includes inactive children, so renderers on hidden sub-objects are
                // removed too.
                SkinnedMeshRenderer[] skinRenderers = modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                foreach (var r in skinRenderers)
                {
                    // Destroy only happens at the end of the frame, so disabling first stops the
                    // renderer from drawing at once.
                    r.enabled = false;
                    Object.Destroy(r);
                }

                MeshRenderer[] meshRenderers = modelRoot.GetComponentsInChildren<MeshRenderer>(true);
                foreach (var mr in meshRenderers)
                {
                    mr.enabled = false;
                    if (mr.TryGetComponent<MeshFilter>(out var mf)) Object.Destroy(mf);
                    Object.Destroy(mr);
                }

                // Disables renderer types the two passes above do not cover. Because destruction
                // is deferred, this pass also returns the renderers already queued for
                // destruction.
                Renderer[] allRenderers = modelRoot.GetComponentsInChildren<Renderer>(true);
                foreach (var r in allRenderers) r.enabled = false;
            }
        }

        /// <summary>
        /// Resizes every hurtbox collider under the model from one structure size. Boxes become
        /// 1.15 times size. Spheres get a radius of 0.65 times the largest side. Capsules get a
        /// radius of 0.6 times the wider footprint side and a height of at least 1.5. For the
        /// turret size (1.9, 2.3, 1.9) that gives a 2.185 by 2.645 by 2.185 box, sphere radius
        /// 1.495, and capsule radius 1.14 with height 2.3. Centres are left unchanged.
        /// </summary>
        private static void ExpandHurtBoxes(GameObject bodyObj, Vector3 size)
        {
            ModelLocator locator = bodyObj.GetComponent<ModelLocator>();
            if (locator != null && locator.modelTransform != null)
            {
                HurtBox[] hurtBoxes = locator.modelTransform.GetComponentsInChildren<HurtBox>(true);
                foreach(var hurtBox in hurtBoxes)
                {
                    // Hurtboxes are reactivated and enabled, including inactive ones, before they
                    // are resized.
                    hurtBox.gameObject.SetActive(true);
                    hurtBox.enabled = true;

                    BoxCollider boxCollider = hurtBox.GetComponent<BoxCollider>();
                    if (boxCollider != null)
                    {
                        boxCollider.enabled = true;
                        // With isTrigger false, each hurtbox collider is a solid collider that
                        // blocks movement as well as being hit.
                        boxCollider.isTrigger = false;
                        boxCollider.size = size * 1.15f;
                    }

                    SphereCollider sphereCollider = hurtBox.GetComponent<SphereCollider>();
                    if (sphereCollider != null)
                    {
                        sphereCollider.enabled = true;
                        sphereCollider.isTrigger = false;
                        sphereCollider.radius = Mathf.Max(size.x, Mathf.Max(size.y, size.z)) * 0.65f;
                    }

                    CapsuleCollider capsuleCollider = hurtBox.GetComponent<CapsuleCollider>();
                    if (capsuleCollider != null)
                    {
                        capsuleCollider.enabled = true;
                        capsuleCollider.isTrigger = false;
                        capsuleCollider.radius = Mathf.Max(size.x, size.z) * 0.6f;
                        // The 1.5 floor matters for flat pieces. For example, the spike platform's
                        // 0.35 height still gives a capsule 1.5 tall.
                        capsuleCollider.height = Mathf.Max(size.y, 1.5f);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a dashed circle of 36 thin flat boxes at radius, 0.03 above the parent's origin.
        /// </summary>
        private static void CreateGroundRadiusOutline(Transform parent, float radius, Color color)
        {
            GameObject ringRoot = new GameObject("StationRadiusRingRoot");
            ringRoot.transform.SetParent(parent, false);
            ringRoot.transform.localPosition = Vector3.zero;

            // The ring colour is only 35 percent of the way from near-black to the given colour,
            // with emission 0.35, so it glows far less than the station's own glow parts.
            Material glowMat = CreateGlowingMaterial(Color.Lerp(new Color(0.1f,0.12f,0.15f), color, 0.35f), 0.35f);

            int segments = 36;
            // Each tile fills 55 percent of its slice of the circle, leaving gaps. For radius 8
            // the circumference is about 50.27, each of the 36 slices is about 1.40, and each tile
            // is about 0.77 long.
            float segmentWidth = (2f * Mathf.PI * radius) / segments * 0.55f;

            for (int i = 0; i < segments; i++)
            {
                // Tiles are placed every 10 degrees. The -dirAngle yaw runs each box's long local
                // Z along the tangent; for example, i = 9 gives 90 degrees, a position of (0,
                // 0.03, r) and a tile lying along X.
                float dirAngle = i * (360f / segments);
                float angleRad = dirAngle * Mathf.Deg2Rad;

                Vector3 tilePos = new Vector3(Mathf.Cos(angleRad) * radius, 0.03f, Mathf.Sin(angleRad) * radius);
                Quaternion tileRot = Quaternion.Euler(0f, -dirAngle, 0f);

                CreateBoxPart(ringRoot.transform, tilePos, new Vector3(0.06f, 0.012f, segmentWidth), tileRot, glowMat);
            }
        }

        /// <summary>
        /// Returns a new material with only its base colour set, on the cached shader.
        /// </summary>
        public static Material CreateSolidMaterial(Color color)
        {
            return new Material(GetSafeRoR2Shader()) { color = color };
        }

        /// <summary>
        /// Emission is set only if the resolved shader has _EmColor and _EmPower; with a fallback
        /// shader that lacks them, only the base colour shows. The emission colour is the colour
        /// times emissionMultiplier; for example, (0.1, 0.85, 1.0) at 2.5 gives RGB (0.25, 2.125,
        /// 2.5).
        /// </summary>
        public static Material CreateGlowingMaterial(Color color, float emissionMultiplier)
        {
            Material mat = new Material(GetSafeRoR2Shader());
            mat.color = color;
            if (mat.HasProperty("_EmColor")) mat.SetColor("_EmColor", color * emissionMultiplier);
            if (mat.HasProperty("_EmPower")) mat.SetFloat("_EmPower", emissionMultiplier);
            return mat;
        }
    }
}
