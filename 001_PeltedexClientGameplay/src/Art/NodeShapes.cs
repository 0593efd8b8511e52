/*
 * Builds a resource node's look from Unity primitives. Build reads the shape name and the main and
 * accent colours from the ResourceStyle, then calls Part once per piece with a local position,
 * scale, rotation and colour under root. Part creates the primitive, parents it, strips its
 * collider and passes its renderer and colour to ToonMaterials.Apply. Shade and Mix derive darker
 * or blended tints from the style colours, and Leaf, Water and WaterLight are fixed colours shared
 * by several shapes. Nothing is cached, so each call adds a fresh set of children to root.
 */
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Formes 3D des nœuds de ressources : au lieu d'une simple capsule jaune, chaque nœud est
    /// reconnaissable d'un coup d'œil — une touffe d'herbe fine, des épis, une fleur, une pierre
    /// facettée, un cristal, une bûche, des branches, un remous de pêche, une racine…
    ///
    /// FORMES SANS TEXTURE : primitives Unity (sphère, capsule, cylindre, cube) assemblées par
    /// pièce, chaque pièce portant sa propre couleur.
    /// </summary>
    public static class NodeShapes
    {
        /// <summary>Construit la forme du nœud dans le gabarit d'entité fourni.</summary>
        public static void Build(Transform root, ResourceStyle style)
        {
            Color main = style.Main;
            Color accent = style.Accent;
            // Shape is matched against exact lowercase strings; any other value, null included,
            // falls through to the single-sphere default.
            switch (style.Shape)
            {
                // For blade b the offset b - 2 runs -2..2, so x runs -0.16..0.16 and tilt runs
                // -44..44 degrees. Height is 0.55 - |offset| × 0.07, giving 0.41, 0.48, 0.55,
                // 0.48, 0.41: the centre blade is tallest and the outer ones lean outward. Even
                // blades keep the main colour, and odd ones are 40% toward the accent.
                case "tuft":
                    Part(PrimitiveType.Sphere, "Base", root, new Vector3(0f, 0.08f, 0f), new Vector3(0.5f, 0.16f, 0.5f), Quaternion.identity, Shade(main, 0.6f));
                    for (int blade = 0; blade < 5; blade++)
                    {
                        float tilt = (blade - 2) * 22f;
                        Part(PrimitiveType.Cube, "Brin" + blade.ToString(), root,
                            new Vector3((blade - 2) * 0.08f, 0.3f, 0.02f * blade),
                            new Vector3(0.07f, 0.55f - Mathf.Abs(blade - 2) * 0.07f, 0.04f),
                            Quaternion.Euler(0f, 0f, -tilt),
                            Mix(main, accent, blade % 2 == 0 ? 0f : 0.4f));
                    }
                    break;
                // Three stems sit at x = -0.2, 0, 0.2 with heights 0.7, 0.9, 0.7. The Unity
                // cylinder is two units tall, so a y scale of height/2 gives the full height, and
                // centring at height/2 puts the foot on the ground. Each ear sits 0.04 above its
                // stem top, nudged 0.03 sideways per step from the centre.
                case "reed":
                    for (int stem = 0; stem < 3; stem++)
                    {
                        float x = (stem - 1) * 0.2f;
                        float height = 0.9f - Mathf.Abs(stem - 1) * 0.2f;
                        Part(PrimitiveType.Cylinder, "Tige" + stem.ToString(), root, new Vector3(x, height / 2f, 0f), new Vector3(0.06f, height / 2f, 0.06f), Quaternion.Euler(0f, 0f, (stem - 1) * 6f), main);
                        Part(PrimitiveType.Sphere, "Epi" + stem.ToString(), root, new Vector3(x + (stem - 1) * 0.03f, height + 0.04f, 0f), new Vector3(0.12f, 0.22f, 0.12f), Quaternion.identity, accent);
                    }
                    break;
                // The corolla is centred at 0.5 and reaches 0.6, so the heart centred at 0.58
                // pokes out above it.
                case "flower":
                    Part(PrimitiveType.Cylinder, "Tige", root, new Vector3(0f, 0.2f, 0f), new Vector3(0.05f, 0.2f, 0.05f), Quaternion.identity, Leaf);
                    Part(PrimitiveType.Cube, "Feuille", root, new Vector3(0.12f, 0.16f, 0f), new Vector3(0.22f, 0.04f, 0.1f), Quaternion.Euler(0f, 0f, 25f), Shade(Leaf, 0.9f));
                    Part(PrimitiveType.Sphere, "Corolle", root, new Vector3(0f, 0.5f, 0f), new Vector3(0.5f, 0.2f, 0.5f), Quaternion.identity, main);
                    Part(PrimitiveType.Sphere, "Coeur", root, new Vector3(0f, 0.58f, 0f), new Vector3(0.22f, 0.16f, 0.22f), Quaternion.identity, accent);
                    break;
                case "rock":
                    Part(PrimitiveType.Cube, "Roc", root, new Vector3(0f, 0.25f, 0f), new Vector3(0.65f, 0.5f, 0.55f), Quaternion.Euler(0f, 20f, 0f), main);
                    Part(PrimitiveType.Cube, "Roc2", root, new Vector3(0.2f, 0.15f, 0.15f), new Vector3(0.35f, 0.3f, 0.35f), Quaternion.Euler(0f, -15f, 0f), Shade(main, 0.8f));
                    Part(PrimitiveType.Cube, "Veine1", root, new Vector3(-0.1f, 0.42f, 0.2f), new Vector3(0.13f, 0.13f, 0.13f), Quaternion.Euler(20f, 30f, 10f), accent);
                    Part(PrimitiveType.Cube, "Veine2", root, new Vector3(0.18f, 0.3f, -0.22f), new Vector3(0.1f, 0.1f, 0.1f), Quaternion.Euler(10f, 50f, 0f), accent);
                    break;
                // The prisms are 0.72, 0.48 and 0.40 tall, and the side ones are shaded to 85% and
                // 90%. The accent cap at y 0.72 copies the tallest prism's rotation so it sits at
                // that prism's top.
                case "crystal":
                    Part(PrimitiveType.Cube, "Cristal1", root, new Vector3(0f, 0.36f, 0f), new Vector3(0.2f, 0.72f, 0.2f), Quaternion.Euler(0f, 45f, 6f), main);
                    Part(PrimitiveType.Cube, "Cristal2", root, new Vector3(-0.22f, 0.24f, 0.08f), new Vector3(0.16f, 0.48f, 0.16f), Quaternion.Euler(0f, 20f, -18f), Shade(main, 0.85f));
                    Part(PrimitiveType.Cube, "Cristal3", root, new Vector3(0.22f, 0.2f, -0.06f), new Vector3(0.14f, 0.4f, 0.14f), Quaternion.Euler(0f, 70f, 16f), Shade(main, 0.9f));
                    Part(PrimitiveType.Cube, "Reflet", root, new Vector3(0f, 0.72f, 0f), new Vector3(0.1f, 0.12f, 0.1f), Quaternion.Euler(0f, 45f, 6f), accent);
                    break;
                // Rotating 90 degrees about z lays a cylinder on its side, and the yaw then turns
                // it on the ground. With a 25 degree yaw, Buche's axis runs along about (0.91, 0,
                // -0.42), so one end lies near (0.34, -0.16) in x,z. The 0.03-thick Coupe disc
                // shares that rotation and is placed at that end.
                case "log":
                    Part(PrimitiveType.Cylinder, "Buche", root, new Vector3(0f, 0.22f, 0f), new Vector3(0.32f, 0.38f, 0.32f), Quaternion.Euler(0f, 25f, 90f), main);
                    Part(PrimitiveType.Cylinder, "Buche2", root, new Vector3(0.05f, 0.5f, 0.05f), new Vector3(0.24f, 0.32f, 0.24f), Quaternion.Euler(0f, 60f, 90f), Shade(main, 0.85f));
                    Part(PrimitiveType.Cylinder, "Coupe", root, new Vector3(0.33f, 0.22f, -0.15f), new Vector3(0.27f, 0.015f, 0.27f), Quaternion.Euler(0f, 25f, 90f), accent);
                    break;
                // Rotating by -angle about z tilts a stem's top toward +x for a positive angle.
                // The top end lies 0.34 from the centre at y 0.32 along that direction, and the
                // tip sphere goes there: for angle 32, x = 0.16 + sin 32° × 0.34 ≈ 0.34 and y =
                // 0.32 + cos 32° × 0.34 ≈ 0.61.
                case "branch":
                    for (int branch = 0; branch < 3; branch++)
                    {
                        float angle = (branch - 1) * 32f;
                        float x = (branch - 1) * 0.16f;
                        Part(PrimitiveType.Cylinder, "Branche" + branch.ToString(), root, new Vector3(x, 0.32f, 0f), new Vector3(0.07f, 0.34f, 0.07f), Quaternion.Euler(0f, 0f, -angle), main);
                        Part(PrimitiveType.Sphere, "Bout" + branch.ToString(), root,
                            new Vector3(x + Mathf.Sin(angle * Mathf.Deg2Rad) * 0.34f, 0.32f + Mathf.Cos(angle * Mathf.Deg2Rad) * 0.34f, 0f),
                            new Vector3(0.14f, 0.14f, 0.14f), Quaternion.identity, accent);
                    }
                    break;
                // The two ripple discs are 0.02 thick, and the smaller, lighter one is raised 0.01
                // so it lies on top of the larger.
                case "fish":
                    Part(PrimitiveType.Cylinder, "Remous", root, new Vector3(0f, 0.015f, 0f), new Vector3(0.95f, 0.01f, 0.95f), Quaternion.identity, Water);
                    Part(PrimitiveType.Cylinder, "Remous2", root, new Vector3(0f, 0.025f, 0f), new Vector3(0.6f, 0.01f, 0.6f), Quaternion.identity, WaterLight);
                    Part(PrimitiveType.Sphere, "Poisson", root, new Vector3(0.08f, 0.14f, 0.06f), new Vector3(0.5f, 0.2f, 0.24f), Quaternion.Euler(0f, 25f, 0f), main);
                    Part(PrimitiveType.Cube, "Queue", root, new Vector3(-0.2f, 0.14f, 0.15f), new Vector3(0.14f, 0.18f, 0.04f), Quaternion.Euler(0f, 25f, 0f), accent);
                    Part(PrimitiveType.Sphere, "Poisson2", root, new Vector3(-0.2f, 0.1f, -0.2f), new Vector3(0.34f, 0.14f, 0.18f), Quaternion.Euler(0f, -40f, 0f), Shade(main, 0.85f));
                    break;
                // Each stalk is 0.56 tall and carries grains at y 0.42, 0.52 and 0.62. The grains
                // alternate 0.04 left and right and blend 0, 25 and 50% toward the accent. Names
                // join both indices, e.g. Grain12.
                case "ear":
                    for (int stalk = 0; stalk < 2; stalk++)
                    {
                        float x = stalk == 0 ? -0.12f : 0.14f;
                        Part(PrimitiveType.Cylinder, "Tige" + stalk.ToString(), root, new Vector3(x, 0.28f, 0f), new Vector3(0.03f, 0.28f, 0.03f), Quaternion.Euler(0f, 0f, stalk == 0 ? 4f : -5f), Shade(main, 0.7f));
                        for (int grain = 0; grain < 3; grain++)
                        {
                            Part(PrimitiveType.Sphere, "Grain" + stalk.ToString() + grain.ToString(), root,
                                new Vector3(x + (grain % 2 == 0 ? -1f : 1f) * 0.04f, 0.42f + grain * 0.1f, 0f),
                                new Vector3(0.1f, 0.14f, 0.1f), Quaternion.identity, Mix(main, accent, grain * 0.25f));
                        }
                    }
                    break;
                // The three tops at x -0.1, 0 and 0.1 are tilted 18, 0 and -18 degrees, so they
                // fan outward.
                case "root":
                    Part(PrimitiveType.Sphere, "Racine", root, new Vector3(0f, 0.16f, 0f), new Vector3(0.5f, 0.36f, 0.5f), Quaternion.identity, main);
                    Part(PrimitiveType.Sphere, "Collet", root, new Vector3(0f, 0.3f, 0f), new Vector3(0.42f, 0.14f, 0.42f), Quaternion.identity, accent);
                    for (int top = 0; top < 3; top++)
                    {
                        Part(PrimitiveType.Cube, "Fane" + top.ToString(), root, new Vector3((top - 1) * 0.1f, 0.5f, 0f), new Vector3(0.06f, 0.36f, 0.03f), Quaternion.Euler(0f, 0f, (1 - top) * 18f), Leaf);
                    }
                    break;
                // The gourd sphere's top is at 0.5, so the stem cube centred at 0.53 overlaps it
                // and rises above it.
                case "gourd":
                    Part(PrimitiveType.Sphere, "Courge", root, new Vector3(0f, 0.25f, 0f), new Vector3(0.7f, 0.5f, 0.7f), Quaternion.identity, main);
                    Part(PrimitiveType.Sphere, "Reflet", root, new Vector3(-0.14f, 0.36f, 0.14f), new Vector3(0.18f, 0.12f, 0.18f), Quaternion.identity, accent);
                    Part(PrimitiveType.Cube, "Queue", root, new Vector3(0f, 0.53f, 0f), new Vector3(0.07f, 0.12f, 0.07f), Quaternion.Euler(0f, 0f, 12f), Leaf);
                    break;
                // The stem and the highlight share the first capsule's 20 degree tilt.
                case "pepper":
                    Part(PrimitiveType.Capsule, "Piment1", root, new Vector3(0f, 0.28f, 0f), new Vector3(0.2f, 0.3f, 0.2f), Quaternion.Euler(0f, 0f, 20f), main);
                    Part(PrimitiveType.Capsule, "Piment2", root, new Vector3(0.2f, 0.2f, 0.1f), new Vector3(0.16f, 0.24f, 0.16f), Quaternion.Euler(0f, 0f, -30f), Shade(main, 0.85f));
                    Part(PrimitiveType.Cube, "Queue", root, new Vector3(-0.1f, 0.56f, 0f), new Vector3(0.06f, 0.12f, 0.06f), Quaternion.Euler(0f, 0f, 20f), Leaf);
                    Part(PrimitiveType.Cube, "Reflet", root, new Vector3(0.02f, 0.34f, 0.12f), new Vector3(0.05f, 0.14f, 0.04f), Quaternion.Euler(0f, 0f, 20f), accent);
                    break;
                default:
                    Part(PrimitiveType.Sphere, "Touffe", root, new Vector3(0f, 0.3f, 0f), new Vector3(0.7f, 0.5f, 0.7f), Quaternion.identity, main);
                    break;
            }

            // Une étincelle discrète signale les nœuds un peu plus rares.
            if (style.Glow)
            {
                // The spark is added after the switch, so it also appears on the fallback sphere.
                Part(PrimitiveType.Sphere, "Etincelle", root, new Vector3(0.05f, 1f, 0f), new Vector3(0.14f, 0.14f, 0.14f), Quaternion.identity, accent);
            }
        }

        /// <summary>
        /// Scales r, g and b by factor and clamps each to 0..1, forcing alpha to 1. For example,
        /// 0.8 turns (0.5, 0.4, 0.3) into (0.4, 0.32, 0.24).
        /// </summary>
        private static Color Shade(Color color, float factor)
        {
            return new Color(
                Mathf.Clamp01(color.r * factor),
                Mathf.Clamp01(color.g * factor),
                Mathf.Clamp01(color.b * factor), 1f);
        }

        /// <summary>
        /// Returns a at t = 0 and b at t = 1; t is clamped first.
        /// </summary>
        private static Color Mix(Color a, Color b, float t)
        {
            return Color.Lerp(a, b, Mathf.Clamp01(t));
        }

        /// <summary>Couleurs récurrentes dans plusieurs formes.</summary>
        private static readonly Color Leaf = new Color(0.28f, 0.6f, 0.25f, 1f);
        /// <summary>
        /// Water colours the outer ripple disc and WaterLight the smaller inner one.
        /// </summary>
        private static readonly Color Water = new Color(0.300f, 0.550f, 0.850f, 1f);
        private static readonly Color WaterLight = new Color(0.600f, 0.800f, 0.950f, 1f);

        /// <summary>
        /// Crée une pièce primitive sous le nœud, placée, tournée et mise à l'échelle en local,
        /// avec sa couleur propre.
        /// </summary>
        private static void Part(PrimitiveType type, string name, Transform parent, Vector3 localPosition, Vector3 localScale, Quaternion localRotation, Color color)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            part.name = name;
            // Parenting with worldPositionStays false before setting the local values makes them
            // relative to the node.
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localRotation = localRotation;
            part.transform.localScale = localScale;

            // Le nœud n'est pas pris pour un obstacle : on retire chaque collider créé par les
            // primitives pour ne conserver qu'un visuel sans blocage du déplacement.
            var collider = part.GetComponent<Collider>();
            if (collider != null)
            {
                // In play mode Destroy removes the collider only at the end of the frame. Outside
                // play mode Unity refuses Destroy on objects, so DestroyImmediate is used there.
                if (Application.isPlaying)
                {
                    Object.Destroy(collider);
                }
                else
                {
                    Object.DestroyImmediate(collider);
                }
            }

            // Chaque pièce reçoit le matériau toon teinté de sa couleur.
            var renderer = part.GetComponent<Renderer>();
            // The piece colour reaches its renderer only through ToonMaterials.Apply.
            if (renderer != null)
            {
                ToonMaterials.Apply(renderer, color);
            }
        }
    }
}
