using System;
using System.Collections.Generic;
using MMO.Shared.Protocol;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// PORTRAITS 3D : chaque combattant, son propre modèle rendu dans un RenderTexture.
    ///
    /// - le modèle est monté hors du monde (`HideFlags`), et une caméra ORTHOGRAPHIQUE,
    ///   désactivée, rend exactement UNE TRAME dans une RT 128×128 ;
    /// - la RT est MISE EN CACHE par modèle : un monstre présent plusieurs fois ne paie qu'une
    ///   fois le rendu ;
    /// - la caméra cadre sur l'ENCOMBREMENT réel du corps (`PortraitFraming`).
    ///
    /// Le widget portrait pose `RawImage.texture = Get(...)`.
    ///
    /// Clé absente du catalogue, hors jeu ou rendu impossible → `null`.
    /// </summary>
    public static class Portraits
    {
        /// <summary>Diamètre de la RT d'un portrait : net sur un écran 1080p, ~64 Ko en RGBA32.</summary>
        public const int Size = 128;

        /// <summary>Plafond du cache : 64 panneaux × 64 Ko = 4 Mo de RT, au plus.</summary>
        public const int MaxCached = 64;

        /// <summary>Aplomb du modèle dans la scène de rendu (espace monde lointain hors-carte).</summary>
        private static readonly Vector3 StagePosition = new Vector3(4000f, 0f, 4800f);

        /// <summary>Cache : clé de modèle → RT déjà rendue.</summary>
        private static readonly Dictionary<string, RenderTexture> Cache = new Dictionary<string, RenderTexture>();
        /// <summary>
        /// Order keeps insertion order for first-in, first-out eviction; a cache hit does not
        /// refresh a key's place.
        /// </summary>
        private static readonly Queue<string> Order = new Queue<string>();

        /// <summary>Clés ayant déjà ÉCHOUÉ : évite de retenter à chaque trame.</summary>
        private static readonly HashSet<string> Failed = new HashSet<string>();

        /// <summary>Rotation du modèle face à la caméra, en degrés.</summary>
        public const float ViewYaw = 28f;

        /// <summary>Clé de cache pour un modèle (et une identité visuelle, si elle diffère).</summary>
        public static string CacheKey(string modelKey, long entityId)
        {
            // An entity id of 0 means a shared model portrait; any other id gives that entity its
            // own cache slot so player appearances are not mixed.
            if (entityId == 0)
            {
                return modelKey;
            }
            return modelKey + "|" + entityId.ToString();
        }

        /// <summary>
        /// Le portrait d'un combattant : un joueur (équipe 0, non invoqué, avec une entité) est
        /// rendu avec son apparence et une clé propre à son entité ; tout autre combattant
        /// prend le modèle de monstre de sa clé, partagé en cache.
        /// </summary>
        public static RenderTexture ForFighter(
            MMO.Shared.Protocol.FightFighterInfo info,
            System.Func<long, MMO.Shared.Protocol.AppearanceInfo> appearance)
        {
            if (info == null)
            {
                return null;
            }

            // Only a non-summoned team-0 fighter with an entity is rendered as a player;
            // everything else uses the monster key with id 0 and so shares one cached portrait.
            if (info.Team == 0 && !info.IsSummon && info.EntityId != 0)
            {
                var look = appearance == null
                    ? default(MMO.Shared.Protocol.AppearanceInfo)
                    : appearance(info.EntityId);
                return Get(ArtCatalog.ClassKey(info.Key), info.EntityId, look);
            }
            return Get(ArtCatalog.MonsterKey(info.Key), 0, default(MMO.Shared.Protocol.AppearanceInfo));
        }

        /// <summary>
        /// Le portrait rendu d'un modèle : une RT mise en cache, ou `null` si le portrait 3D
        /// est impossible (clé inconnue, hors jeu, rendu sans maillage).
        /// Le rendu coûte sa trame UNIQUEMENT à la première demande — ensuite c'est un
        /// dictionnaire.
        ///
        /// `look` est l'apparence d'un joueur, utilisée quand `entityId` n'est pas nul.
        /// </summary>
        public static RenderTexture Get(string modelKey, long entityId, AppearanceInfo look)
        {
            // Outside play mode nothing is rendered or cached, because Render relies on deferred
            // Destroy.
            if (string.IsNullOrEmpty(modelKey) || !Application.isPlaying || !ArtCatalog.Has(modelKey))
            {
                return null;
            }

            string key = CacheKey(modelKey, entityId);
            RenderTexture cached;
            if (Cache.TryGetValue(key, out cached))
            {
                // A cached texture that Unity has destroyed compares equal to null, so it is
                // dropped and rendered again.
                if (cached != null)
                {
                    return cached;
                }
                Cache.Remove(key);
            }
            // A failed key is never retried until Clear, even if the catalogue later becomes able
            // to mount it.
            if (Failed.Contains(key))
            {
                return null;
            }

            RenderTexture rendered = Render(modelKey, entityId != 0, look);
            if (rendered == null)
            {
                Failed.Add(key);
                return null;
            }
            Cache[key] = rendered;
            Order.Enqueue(key);
            // Eviction releases the GPU memory as well as destroying the object, so the cap really
            // bounds texture memory.
            while (Order.Count > MaxCached)
            {
                string old = Order.Dequeue();
                RenderTexture dead;
                if (Cache.TryGetValue(old, out dead))
                {
                    Cache.Remove(old);
                    if (dead != null)
                    {
                        dead.Release();
                        UnityEngine.Object.Destroy(dead);
                    }
                }
            }
            return rendered;
        }

        /// <summary>Libère toutes les RT rendues — changement de scène.</summary>
        public static void Clear()
        {
            foreach (RenderTexture rt in Cache.Values)
            {
                if (rt != null)
                {
                    rt.Release();
                    UnityEngine.Object.Destroy(rt);
                }
            }
            Cache.Clear();
            Order.Clear();
            Failed.Clear();
        }

        /// <summary>
        /// Monte le modèle hors-monde, cadre sa caméra ORTHOGRAPHIQUE et rend UNE trame.
        /// `null` si la scène ne peut rien afficher (aucun mesh exploitable).
        /// </summary>
        private static RenderTexture Render(string modelKey, bool player, AppearanceInfo look)
        {
            GameObject stage = new GameObject("PortraitStage");
            // HideAndDontSave keeps the temporary stage out of the hierarchy and out of saved
            // scenes.
            stage.hideFlags = HideFlags.HideAndDontSave;
            // The finally block destroys the whole stage with the model and camera, on every path
            // including early nulls; only the returned texture survives.
            try
            {
                stage.transform.position = StagePosition;
                GameObject pivotObj = new GameObject("Socket");
                Transform pivot = pivotObj.transform;
                pivot.SetParent(stage.transform, false);

                // Un joueur est monté avec son apparence, un autre modèle tel quel.
                ActorAnimator parked;
                bool mounted = player
                    ? ArtCatalog.TryAttachCharacter(pivot, modelKey, look, out parked)
                    : ArtCatalog.TryAttachModel(pivot, modelKey, out parked);
                if (!mounted)
                {
                    return null;
                }

                Bounds bounds;
                if (!TryBounds(pivot, out bounds))
                {
                    return null;
                }

                // Le modèle est tourné vers la caméra, puis son encombrement est relevé à nouveau.
                pivot.rotation = Quaternion.Euler(0f, -ViewYaw, 0f);
                // Bounds are measured again after the yaw because rotation changes the
                // axis-aligned box; the first call has already shown that there is something to
                // render.
                TryBounds(pivot, out bounds);

                float halfHeight, centerY;
                PortraitFraming.Compute(
                    bounds.center, bounds.size, PortraitFraming.IsHumanoid(modelKey),
                    out centerY, out halfHeight);

                RenderTexture rt = new RenderTexture(Size, Size, 16, RenderTextureFormat.ARGB32);
                rt.name = "Portrait " + modelKey;
                rt.hideFlags = HideFlags.DontSave;

                GameObject camObj = new GameObject("PortraitCamera");
                camObj.transform.SetParent(stage.transform, false);
                Vector3 c = bounds.center;
                // The camera sits 6 units in front and turns 180° to face back toward the model;
                // the 0.1–20 clip range covers that distance.
                camObj.transform.position = new Vector3(c.x, centerY, c.z + 6f);
                camObj.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
                Camera cam = camObj.AddComponent<Camera>();
                // The camera is disabled so it renders only on the explicit Render call below and
                // never each frame.
                cam.enabled = false;
                cam.orthographic = true;
                cam.orthographicSize = halfHeight;
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = 20f;
                cam.clearFlags = CameraClearFlags.SolidColor;
                // The clear colour is fully transparent so the portrait blends onto the panel
                // background.
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.allowHDR = false;
                cam.allowMSAA = false;
                cam.targetTexture = rt;
                cam.Render();
                // The target is unhooked before the stage is destroyed so the texture is not left
                // bound to a dying camera.
                cam.targetTexture = null;

                return rt;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Interface] Portrait impossible pour « " + modelKey + " » : " + ex.Message);
                return null;
            }
            finally
            {
                stage.SetActive(false);
                UnityEngine.Object.Destroy(stage);
            }
        }

        /// <summary>Encombrement des renderers visibles seuls — particules exclues.</summary>
        private static bool TryBounds(Transform root, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool any = false;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(false))
            {
                // Particles are skipped because their bounds would inflate the frame; disabled
                // renderers do not draw.
                if (r is ParticleSystemRenderer || !r.enabled)
                {
                    continue;
                }
                if (!any)
                {
                    bounds = r.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }
            // A box under 0.01 tall counts as nothing to frame.
            return any && bounds.size.y > 0.01f;
        }
    }
}
