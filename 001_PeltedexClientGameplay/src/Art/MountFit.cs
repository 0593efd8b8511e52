using Peltedex.Client.Data;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    // Calibrated seats for packed mount models: the model is centred on its socket by its bounds and
    // receives a small forward adjustment.
    public static class MountFit
    {
        public const float ForwardShift = 0.15f;

        // Parents a packed mount under `socket` inside a wrapper and aligns it so its bounding box centres
        // on the socket origin (X/Z) and rests on its feet, with a small forward shift. Returns the wrapper
        // holding the model, or null when the key has no model (the caller keeps its own fallback).
        // `actor` receives whatever the model attach reports.
        public static Transform Attach(Transform socket, string key, out ActorAnimator actor)
        {
            actor = null;
            GameObject wrapper = new GameObject("Calage");
            Transform fit = wrapper.transform;
            // The wrapper keeps Align's offset separate from the model's own transform. It is
            // destroyed again if no model attaches.
            fit.SetParent(socket, false);

            if (!ArtCatalog.TryAttachModel(fit, key, out actor))
            {
                // Object.Destroy is deferred to the end of the frame, but since null is returned
                // the wrapper is never used again.
                Object.Destroy(wrapper);
                return null;
            }

            Align(fit);
            return fit;
        }

        // Recentres the attached model: union-of-renderer-bounds min Y lands on the socket's height,
        // X/Z centre on its origin, converted into the parent's frame. ForwardShift then moves the
        // model toward +Z in that frame.
        public static void Align(Transform fit)
        {
            Renderer[] renderers = fit.GetComponentsInChildren<Renderer>(true);
            // With no renderers the wrapper stays at the socket origin and gets no forward shift.
            if (renderers.Length == 0) return;

            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);

            Transform parent = fit.parent;
            Vector3 origin = parent.position;
            Vector3 worldDelta = new Vector3(
                origin.x - bounds.center.x,
                origin.y - bounds.min.y,
                origin.z - bounds.center.z);
            // InverseTransformVector takes the parent's scale into account. Under a 2x-scaled
            // socket, a 1-unit world gap becomes 0.5 local units.
            Vector3 localDelta = parent.InverseTransformVector(worldDelta);
            // The shift is added after conversion, so it is 0.15 units in the socket's local
            // frame, not in world units.
            localDelta.z += ForwardShift;
            fit.localPosition = localDelta;
        }
    }
}
