/*
 * Draws a short-lived cyan shockwave: SpawnPulseVisual creates a standalone object with a
 * flattened, collider-less glowing cylinder child and attaches this component. Each frame Update
 * widens the ring and flattens it over 0.85 seconds, then destroys the whole object.
 */
using System;
using UnityEngine;

namespace RoR2BaseDefense
{
    /// <summary>
    /// Emits an expanding cyan shockwave ring around the core.
    /// </summary>
    public class CorePulseVisualEffect : MonoBehaviour
    {
        public static void SpawnPulseVisual(Vector3 center, float radius)
        {
            GameObject effectObj = new GameObject("CorePulseWaveVFX");
            effectObj.transform.position = center;

            // Flat cylinder used as the shockwave ring
            GameObject ringMesh = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The collider is removed so the ring never blocks or pushes anything it passes
            // through.
            UnityEngine.Object.Destroy(ringMesh.GetComponent<Collider>());
            ringMesh.transform.SetParent(effectObj.transform, false);
            ringMesh.transform.localPosition = Vector3.zero;
            ringMesh.transform.localScale = new Vector3(1f, 0.25f, 1f);

            // Incandescent cyan material
            Material glowMat = VanillaVisualBuilder.CreateGlowingMaterial(new Color(0.15f, 0.9f, 1f, 0.65f), 3.5f);
            ringMesh.GetComponent<Renderer>().sharedMaterial = glowMat;

            CorePulseVisualEffect script = effectObj.AddComponent<CorePulseVisualEffect>();
            script.maxRadius = radius;
            script.ringTransform = ringMesh.transform;
        }

        private float maxRadius = 40f;
        private float duration = 0.85f;
        private float elapsed = 0f;
        private Transform ringTransform;

        private void Update()
        {
            elapsed += Time.deltaTime;
            // Progress is clamped to 0..1, so a frame that overshoots the duration still ends at
            // full size.
            float progress = Mathf.Clamp01(elapsed / duration);

            // Expand horizontally and flatten
            float currentWidth = Mathf.Lerp(2f, maxRadius * 2f, Mathf.SmoothStep(0f, 1f, progress));
            float currentHeight = Mathf.Lerp(1.6f, 0.05f, progress);

            if (ringTransform != null)
            {
                ringTransform.localScale = new Vector3(currentWidth, currentHeight, currentWidth);
            }

            if (elapsed >= duration)
            {
                // Destroying the parent also removes the ring child and its material holder.
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}
