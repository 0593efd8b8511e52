using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
	// =====================================================================
	//  THE FILE FORMAT
	// =====================================================================

	/// <summary>
	/// One garment or accessory glued to one bone, in rig metres measured along
	/// the bone's own axes, scaled with the model.
	///
	/// The dimensions are a tiny tagged union, because that is what the file is:
	/// <code>skirt : a = bottom R, b = top R, c = height, d = flare,
	///              e = phase, n = segments, slit = depth, rows
	/// hem|band : a = outer R, b = inner R, c = thickness, n, slit
	/// hat : a = brim R, b = crown R, c = brim thickness, d = height, e = fold
	/// panel|cape : a = width, b = height, c = twin spacing, d = top spread, e = hem lift
	/// pauldron : a = radius, b = height
	/// leaves : a = count, n, b, c, d, e
	/// quiver|lantern|staff|horn : prism, a and b = end radii, c = length, n = sides
	/// star|sun : a = outer R, b = inner R, n = points
	/// gem : a = R, b = length, n = sides
	/// bow : a = curve depth, b = reach, c = thickness, d = strands</code>
	/// </summary>
	[Serializable]
	public sealed class GarmentPiece
	{
		/// <summary>skirt | hem | band | hat | panel | cape | pauldron | leaves
		/// | quiver | lantern | star | sun | staff | gem | bow | horn</summary>
		public string kind;
		/// <summary>A <see cref="HumanBodyBones"/> name: Hips, Spine, Chest…</summary>
		public string bone;
		/// <summary>Offset from the bone in rig metres, scaled with the model.
		/// A <c>held</c> piece hands it to its <see cref="HeldItem"/>.</summary>
		public float x, y, z;
		/// <summary>Euler angles of the piece on the bone, degrees.</summary>
		public float rx, ry, rz;

		/// <summary>The piece's dimensions — see the union in the type above.</summary>
		public float a, b, c, d, e;
		public int n;
		public float slit;

		/// <summary>Strength of the piece's sway while the body moves; 0 for none.</summary>
		public float sway;

		/// <summary>Point the axis at this bone instead of dropping it, with the
		/// length set from the distance between the two bones.</summary>
		public string to;

		/// <summary>"head" levels the piece at the top of the head before the
		/// offset is added; any other value leaves it on its bone.</summary>
		public string anchor;

		/// <summary>A cloth the shapes already know — see <see cref="GarmentTextures"/>.
		/// <c>tile</c> is how many times it repeats across the part.</summary>
		public string tex;
		public float tile;
		public bool optional;

		/// <summary>Rows of a skirt; under 2 means the default 7.</summary>
		public int rows;

		/// <summary>Hidden while the wearer is mounted.</summary>
		public bool hideMounted;

		/// <summary>Detail drawn only at the full effects level.</summary>
		public bool fine;

		/// <summary>Carried in the hand rather than fixed to the bone.
		/// <c>glow</c> gives the piece a full-ambient material.</summary>
		public bool held;
		public bool glow;

		/// <summary>Degrees per second the piece turns about its own local z axis.</summary>
		public float spin;
		/// <summary>How far the piece breathes in and out around its rest size,
		/// as a fraction.</summary>
		public float pulse;

		/// <summary>A shallow copy, for altering one piece's dimensions.</summary>
		public GarmentPiece Copy()
		{
			return (GarmentPiece)MemberwiseClone();
		}
		public string color = "#FFFFFF";

		/// <summary>HTML hex, #RRGGBB.</summary>
		public string accent = "#E6C458";

		/// <summary>Drawn from both sides.</summary>
		public bool doubleSided = true;
	}

	[Serializable]
	public sealed class ClassLookEntry
	{
		/// <summary>The character model id, with or without its "chr_" prefix:
		/// chevalier, archer, pretresse, …</summary>
		public string id;
		public GarmentPiece[] pieces;
		public PoseLayer[] pose;
	}

	[Serializable]
	public sealed class ClassLookFile
	{
		public ClassLookEntry[] classes;
	}

	// =====================================================================
	//  THE DRESSING
	// =====================================================================

	/// <summary>
	/// Puts the clothes a class wears onto its model, from the class look file.
	/// </summary>
	public static class ClassGarments
	{
		public const string ResourcePath = "Art/classlook";
		public const string RootName = "Vetements";

		/// <summary>The toon rig stands 1.8 m tall, so this is both the model's
		/// own measure and the factor between its metres and a renderer's.</summary>
		public const float ModelHeight = 1.8f;
		/// <summary>
		/// Keyed on ShapeKey, so pieces with the same shape share one mesh whatever their bone,
		/// colour or material.
		/// </summary>
		static readonly Dictionary<string, Mesh> MeshCache = new();

		static ClassLookFile _file;

		/// <summary>Glowing materials, one per colour.</summary>
		static readonly Dictionary<Color32, Material> GlowCache = new();

		// The loaded file must not survive into the next Play-mode session.
		[UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			_file = null;
		}

		/// <summary>The shape is part of the key: two pieces that differ only in,
		/// say, the brim of a hat must not hand back each other's mesh.</summary>
		public static string ShapeKey(GarmentPiece p)
		{
			var inv = CultureInfo.InvariantCulture;
			// The invariant culture keeps the decimal separator fixed, so the same piece yields
			// the same key under any system locale; each field is rounded to the precision shown.
			return p.kind + "|" + p.a.ToString("0.####", inv) + "|" + p.b.ToString("0.####", inv)
				 + "|" + p.c.ToString("0.###", inv) + "|" + p.d.ToString("0.####", inv)
				 + "|" + p.e.ToString("0.####", inv) + "|" + p.n.ToString(inv)
				 + "|" + p.slit.ToString("0.##", inv) + "|" + p.tile.ToString("0.##", inv)
				 + "|" + p.rows.ToString(inv) + "|" + (p.doubleSided ? "2" : "1");
		}

		/// <summary>How far below the top of the head a head-anchored piece sits,
		/// in rig metres.</summary>
		public const float BrimBelowTop = 0.03f;
		public static Mesh MeshFor(GarmentPiece piece)
		{
			var key = ShapeKey(piece);
			// Checked against null as well, because a cached mesh destroyed by Unity compares
			// equal to null and has to be built again.
			if (!MeshCache.TryGetValue(key, out var mesh) || mesh == null)
			{
				var g = BuildShape(piece);
				// Null goes uncached, so an unknown kind or an empty shape is built afresh on
				// every call.
				if (g == null || g.TriangleCount == 0) return null;

				mesh = g.ToMesh("Vet_" + piece.kind);
				// Not saved with the scene and not unloaded with it; the cache owns these meshes.
				mesh.hideFlags = HideFlags.HideAndDontSave;
				MeshCache[key] = mesh;
			}
			return mesh;
		}

		/// <summary>Reads the look file.</summary>
		/// <param name="json">The file's text. An empty or null input is a
		/// valid file with nothing in it.</param>
		/// <exception cref="ArgumentException">The text is not JSON at all.</exception>
		public static ClassLookFile Parse(string json)
		{
			// Missing or empty text returns an empty classes array rather than null, so callers
			// can loop over it straight away.
			if (string.IsNullOrEmpty(json)) return new ClassLookFile { classes = new ClassLookEntry[0] };
			var file = JsonUtility.FromJson<ClassLookFile>(json);
			// JSON without a "classes" array is treated the same as an empty file.
			return file?.classes != null ? file : new ClassLookFile { classes = new ClassLookEntry[0] };
		}

		/// <summary>Loads from <see cref="Resources"/> once.</summary>
		static ClassLookFile Load()
		{
			if (_file == null)
			{
				var asset = Resources.Load<TextAsset>(ResourcePath);
				// A missing asset parses to an empty file, and that empty file is cached too, so
				// the lookup happens once per session.
				_file = Parse(asset != null ? asset.text : null);
			}
			return _file;
		}

		/// <summary>The class's entry, or null when the file has none for it.</summary>
		/// <remarks>The "chr_" prefix the model catalogue uses is stripped and its '-'
		/// turned back into '_', so a caller holding either form finds the same look.</remarks>
		public static ClassLookEntry Find(ClassLookFile file, string classKey)
		{
			if (file == null || file.classes == null || string.IsNullOrEmpty(classKey)) return null;
			// Ordinal and case-sensitive, so only a lowercase "chr_" is stripped; the id match
			// that follows ignores case.
			var bare = classKey.StartsWith("chr_", StringComparison.Ordinal)
				? classKey.Substring(4).Replace('-', '_') : classKey;
			foreach (var c in file.classes)
				if (c != null && string.Equals(c.id, bare, StringComparison.OrdinalIgnoreCase)) return c;
			return null;
		}

		/// <summary>HTML hex, with or without the leading '#'. False on anything
		/// UnityEngine cannot parse, so a bad colour never throws out of the
		/// caller's loop.</summary>
		public static bool TryParseColor(string text, out Color color)
		{
			// Set first because the out value is left white whenever the text is empty.
			color = Color.white;
			return !string.IsNullOrEmpty(text) && ColorUtility.TryParseHtmlString(text, out color);
		}

		/// <summary>The HumanBodyBones a bone name names, or <c>LastBone</c> when it
		/// names none — which this file treats as "no such bone", since it is the
		/// enum's own sentinel.</summary>
		public static HumanBodyBones BoneOf(string name)
		{
			// Case-insensitive. An unknown or null name gives LastBone, and GetBoneTransform turns
			// that into a missing bone, which skips the piece.
			return Enum.TryParse(name, true, out HumanBodyBones bone) ? bone : HumanBodyBones.LastBone;
		}

		/// <summary>The shape a piece names, or null when the tag is one this file
		/// does not know.</summary>
		public static GarmentMesh BuildShape(GarmentPiece p)
		{
			// Any segment count of 2 or below falls back to 16.
			var n = p.n > 2 ? p.n : GarmentShapes.DefaultSegments;
			GarmentMesh g;
			switch (p.kind)
			{
				// With an explicit n the vertical count is n/4 and never less than 2, so n = 24
				// gives 6; without one it is 4.
				case "skirt": g = GarmentShapes.Skirt(p.a, p.b, p.c, p.d, n, p.slit, p.e, p.n > 2 ? Mathf.Max(2, p.n / 4) : 4, p.rows >= 2 ? p.rows : GarmentShapes.DefaultRings); break;
				case "hem":
				case "band": g = GarmentShapes.Band(p.a, p.b, 0f, p.c, n, p.slit); break;
				case "hat": g = GarmentShapes.Hat(p.a, p.b, p.c, p.d, p.e, n); break;
				case "panel":
				case "cape": g = GarmentShapes.Panel(p.a, p.b, p.c, 6, 8, p.d, p.e, 3); break;
				case "pauldron": g = GarmentShapes.Dome(p.a, p.b, 4, 10); break;
				// a holds the leaf count as a float; it is rounded and kept at least 1.
				case "leaves": g = GarmentShapes.Leaves(Mathf.Max(1, Mathf.RoundToInt(p.a)), Mathf.Max(3, p.n), p.b, p.c, p.d, p.e, 7); break;
				case "quiver": g = GarmentShapes.Prism(p.n > 2 ? p.n : 8, p.a, p.b, p.c, true, false); break;
				case "lantern": g = GarmentShapes.Prism(6, p.a, p.b, p.c, true, true); break;
				case "star": g = GarmentShapes.Star(p.a, p.b, p.n > 2 ? p.n : 5); break;
				case "sun": g = GarmentShapes.Sun(p.a, p.b, p.n > 2 ? p.n : 8); break;
				case "staff": g = GarmentShapes.Prism(p.n > 2 ? p.n : 6, p.a, p.b, p.c, true, true); break;
				case "gem": g = GarmentShapes.Gem(p.a, p.b, p.n > 2 ? p.n : 6); break;
				case "bow": g = GarmentShapes.Bow(p.a, p.b, p.c, p.d); break;
				// The tip radius is kept at 2 mm or more, so a horn never narrows to a point.
				case "horn": g = GarmentShapes.Prism(p.n > 2 ? p.n : 5, p.a, Mathf.Max(0.002f, p.b), p.c, true, false); break;
				default: return null;
			}
			// Tile repeats the pattern along u only; v stays 1.
			if (p.tile > 0) g.ScaleUv(p.tile, 1f);
			if (p.doubleSided) g.MakeDoubleSided();
			return g;
		}

		/// <summary>Triangles a class's clothes cost, counted on the meshes that
		/// are built; a kind this file does not know costs none.</summary>
		public static int CountTriangles(ClassLookEntry entry)
		{
			var total = 0;
			if (entry?.pieces != null)
				foreach (var p in entry.pieces)
				{
					if (p == null) continue;
					var g = BuildShape(p);
					total += g != null ? g.TriangleCount : 0;
				}
			return total;
		}

		/// <summary>The model's height over <see cref="ModelHeight"/>, from the
		/// bounds of its visible body renderers. 1.0 when nothing measurable is
		/// part of the model.</summary>
		public static float UnitOf(GameObject model)
		{
			var renderers = model.GetComponentsInChildren<Renderer>(true);
			var b = new Bounds();
			var any = false;
			foreach (var r in renderers)
			{
				if (!(r is SkinnedMeshRenderer || r is MeshRenderer) || !r.enabled || !r.gameObject.activeInHierarchy) continue;
				// Worn garments are left out, so dressing twice does not grow the unit.
				if (r.GetComponent<GarmentTag>() != null) continue; // garments are not the body
				if (!any) { b = r.bounds; any = true; }
				else b.Encapsulate(r.bounds);
			}
			// Bounds 0.2 m tall or less are taken as unmeasurable, so the scale stays at 1 instead
			// of shrinking the pieces to nothing.
			if (!any || b.size.y <= 0.2f) return 1f;
			// For example, bounds 3.6 tall give a unit of 2, which doubles every offset and size.
			return b.size.y / ModelHeight;
		}

		/// <summary>Optional pieces are worn at every level but Minimal.</summary>
		public static bool OptionalAllowed
		{
			get { return EffectsQuality.Level != EffectsLevel.Minimal; }
		}

		/// <summary>At the full level every piece is kept; below it <c>fine</c>
		/// pieces go, and at Minimal optional ones as well.</summary>
		public static bool Keeps(GarmentPiece piece, EffectsLevel level)
		{
			if (piece == null) return false;
			if (level == EffectsLevel.Full) return true;
			// Below Full, fine pieces always go; optional ones go only at Minimal.
			return !piece.fine && (!piece.optional || level != EffectsLevel.Minimal);
		}

		/// <summary>As <see cref="CountTriangles(ClassLookEntry)"/>, at a level.</summary>
		public static int CountTriangles(ClassLookEntry entry, EffectsLevel level)
		{
			var total = 0;
			if (entry?.pieces != null)
				foreach (var p in entry.pieces)
				{
					var g = Keeps(p, level) ? BuildShape(p) : null;
					total += g != null ? g.TriangleCount : 0;
				}
			return total;
		}

		/// <summary>Only the large cloth pieces cast shadows, and only at the
		/// full level; a piece stretched to another bone never does.</summary>
		public static bool CastsShadow(GarmentPiece piece, EffectsLevel level)
		{
			// The length of a stretched piece changes with the pose, so it casts no shadow.
			if (piece == null || level != EffectsLevel.Full || !string.IsNullOrEmpty(piece.to)) return false;
			switch (piece.kind)
			{
				case "skirt": case "hem": case "cape": case "panel": case "hat": return true;
				default: return false;
			}
		}

		/// <summary>Puts the class's garments on a freshly instantiated humanoid
		/// model. Returns how many pieces were actually created (a bone the rig
		/// lacks is skipped, not an error). Whatever is already there is removed
		/// first, so redressing is always safe.</summary>
		public static int Dress(GameObject model, string classKey) { return Dress(model, classKey, OptionalAllowed); }
		public static int Dress(GameObject model, string classKey, bool withOptional) { return Dress(model, Find(Load(), classKey), withOptional); }
		public static int Dress(GameObject model, ClassLookEntry entry, bool withOptional)
		{
			// Returns before Remove, so a null or empty entry leaves whatever the model already
			// wears.
			if (model == null || entry == null || entry.pieces == null) return 0;
			Remove(model);

			var animator = model.GetComponentInChildren<Animator>();
			// A model that is not humanoid is stripped but not dressed; its bones cannot be looked
			// up by name.
			if (animator == null || !animator.isHuman) return 0;

			var unit = UnitOf(model);
			// Pieces follow the model's yaw.
			var facing = Quaternion.Euler(0f, model.transform.eulerAngles.y, 0f);

			// The top of the hair, or of the face when there is no hair — read from
			// mesh bounds, because a bone is a point and not the crown.
			var headY = HeadTopY(model, animator, unit);

			// Frozen before the loop, so a mid-dress toggle cannot leave half a
			// character behind.
			var level = EffectsQuality.Level;

			var created = 0;
			foreach (var piece in entry.pieces)
			{
				if (piece == null) continue;
				if (piece.optional && !withOptional) continue;
				if (!Keeps(piece, level)) continue;
				// GetBoneTransform gives null for a bone the rig lacks, and that null is what
				// makes MeshFor get skipped.
				var bone = animator.GetBoneTransform(BoneOf(piece.bone));
				var shape = piece;
				var rotation = facing * Quaternion.Euler(piece.rx, piece.ry, piece.rz);

				if (bone != null && !string.IsNullOrEmpty(piece.to))
				{
					var target = animator.GetBoneTransform(BoneOf(piece.to));
					var along = target != null ? target.position - bone.position : Vector3.zero;
					if (along.sqrMagnitude < 1e-6f) continue; // coincident bones have no axis

					// Copied so the length computed for this rig never writes back into the shared
					// file data.
					shape = piece.Copy();
					// The length is converted back into rig metres and cut to 92% so the ends do
					// not poke past the bones: a gap of 0.5 at a unit of 1 gives 0.46.
					shape.c = along.magnitude / unit * 0.92f;
					// Aims the piece's down axis along the bone gap; the rx, ry and rz angles and
					// the yaw are dropped for it.
					rotation = Quaternion.FromToRotation(Vector3.down, along.normalized);
				}

				var mesh = bone != null ? MeshFor(shape) : null;
				if (mesh == null) continue;

				var go = new GameObject("Vet_" + piece.kind);
				// Tagged first, so Remove and SetMounted find every piece.
				go.AddComponent<GarmentTag>().HideWhenMounted = piece.hideMounted;
				if (piece.held)
					AddHeld(go, model.transform, bone, piece, unit, mesh);
				else
				{
					var position = bone.position;
					// Only the height snaps to the crown; x and z stay on the bone.
					if (piece.anchor == "head") position.y = headY;
					go.transform.position = position + facing * (new Vector3(piece.x, piece.y, piece.z) * unit);
					go.transform.rotation = rotation;
					go.transform.localScale = Vector3.one * unit;
					go.AddComponent<MeshFilter>().sharedMesh = mesh;
					var r = go.AddComponent<MeshRenderer>();
					r.sharedMaterial = MaterialFor(piece);
					r.shadowCastingMode = CastsShadow(piece, level) ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
					// Parented while keeping its world pose, so the placement worked out above
					// holds as the bone moves.
					go.transform.SetParent(bone, true);
					if (piece.sway > 0f) go.AddComponent<GarmentSway>().Strength = piece.sway;
					if (piece.spin != 0f || piece.pulse > 0f)
					{
						var life = go.AddComponent<GarmentLife>();
						life.SpinDegreesPerSecond = piece.spin;
						life.Pulse = piece.pulse;
					}
				}
				// Counts held pieces as well as fixed ones.
				created++;
			}

			// The pose needs an animator controller to layer onto; without one it is left off.
			if (entry.pose != null && entry.pose.Length > 0 && animator.runtimeAnimatorController != null)
				model.AddComponent<ClassPose>().Init(animator, entry.pose);

			return created;
		}

		/// <summary>A held piece hangs under the model and follows the hand
		/// through its <see cref="HeldItem"/>.</summary>
		static void AddHeld(GameObject go, Transform model, Transform hand, GarmentPiece piece, float unit, Mesh mesh)
		{
			go.transform.localScale = Vector3.one * unit;
			// Parented to the model, not to the hand; HeldItem moves it to follow the hand, and
			// Snap puts it in place before the first frame.
			go.transform.SetParent(model, true);
			go.AddComponent<MeshFilter>().sharedMesh = mesh;
			var r = go.AddComponent<MeshRenderer>();
			r.sharedMaterial = MaterialFor(piece);
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			var held = go.AddComponent<HeldItem>();
			held.Hand = hand;
			held.Facing = model;
			held.Offset = new Vector3(piece.x, piece.y, piece.z) * unit;
			held.Euler = new Vector3(piece.rx, piece.ry, piece.rz);
			held.Sway = piece.sway;
			held.Snap();
		}

		/// <summary>Hides the pieces marked to hide while mounted, or puts them back.</summary>
		public static void SetMounted(GameObject model, bool mounted)
		{
			if (model == null) return;
			foreach (var tag in model.GetComponentsInChildren<GarmentTag>(true))
				if (tag.HideWhenMounted && tag.TryGetComponent(out Renderer r)) r.enabled = !mounted;
		}

		static void Discard(UnityEngine.Object target)
		{
			if (target == null) return;
			// Outside Play mode Destroy is not allowed, so it is replaced by DestroyImmediate
			// there.
			if (Application.isPlaying) UnityEngine.Object.Destroy(target);
			else UnityEngine.Object.DestroyImmediate(target);
		}

		/// <summary>Where a piece with <c>anchor: head</c> sits in height: the top
		/// of the hair renderers, else of the face renderers, else a little above
		/// the head bone — minus <see cref="BrimBelowTop"/>.</summary>
		public static float HeadTopY(GameObject model, Animator animator, float unit)
		{
			var foundHair = false;
			var foundFace = false;
			var hairTop = 0f;
			var faceTop = 0f;
			foreach (var r in model.GetComponentsInChildren<Renderer>(false))
			{
				if (!r.enabled || r.GetComponent<GarmentTag>() != null) continue;
				var name = r.gameObject.name;
				var top = r.bounds.max.y;
				// Hair and face parts are found by the name prefix of their object, ignoring case;
				// for each, the highest top wins.
				if (name.StartsWith("Hair", StringComparison.OrdinalIgnoreCase)) { hairTop = foundHair ? Mathf.Max(hairTop, top) : top; foundHair = true; }
				else if (name.StartsWith("Face", StringComparison.OrdinalIgnoreCase)) { faceTop = foundFace ? Mathf.Max(faceTop, top) : top; foundFace = true; }
			}
			var head = animator != null ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
			var headBoneY = head != null ? head.position.y : 0f;
			var fallback = headBoneY + 0.2f * unit;
			var ringTop = foundHair ? hairTop : foundFace ? faceTop : fallback;
			// Bounds that land too far from the head bone are not trusted.
			if (head != null && (ringTop < headBoneY + 0.08f * unit || ringTop > headBoneY + 0.4f * unit)) ringTop = fallback;
			// For example, a hair top at 1.75 with a unit of 1 places the brim at 1.72.
			return ringTop - BrimBelowTop * unit;
		}

		public static void Remove(GameObject model)
		{
			foreach (var tag in model.GetComponentsInChildren<GarmentTag>(true))
				Discard(tag.gameObject);
			var pose = model.GetComponent<ClassPose>();
			// The pose is removed as well, so Dress never stacks a second ClassPose.
			if (pose != null) Discard(pose);
			// A previous version attached as one set under a "Vetements" folder.
			var old = model.transform.Find(RootName);
			if (old != null) Discard(old.gameObject);
		}

		/// <summary>One glowing copy of the toon material per colour: full
		/// ambient and a thin outline.</summary>
		static Material GlowOf(Material toon, Color color)
		{
			// Keyed as Color32, so colours that match to 8 bits per channel share one material.
			var key = (Color32)color;
			if (!GlowCache.TryGetValue(key, out var glow) || glow == null)
			{
				// A copy, so the shared toon material keeps its own ambient and outline.
				glow = new Material(toon) { name = "Vetement/lumineux", hideFlags = HideFlags.HideAndDontSave };
				if (glow.HasProperty("_Ambient")) glow.SetFloat("_Ambient", 1f);
				if (glow.HasProperty("_OutlineWidth")) glow.SetFloat("_OutlineWidth", 0.005f);
				GlowCache[key] = glow;
			}
			return glow;
		}

		internal static Material MaterialFor(GarmentPiece piece)
		{
			if (!TryParseColor(piece.color, out var color)) color = Color.white;
			// A pattern is drawn WITH the colour the piece asks for, so a palette
			// swap reskins it; the material itself then stays white.
			Texture2D pattern = null;
			if (GarmentTextures.IsKnown(piece.tex))
			{
				// An accent that fails to parse falls back to white.
				TryParseColor(piece.accent, out var accent);
				pattern = GarmentTextures.Get(piece.tex, color, accent);
				// The tint now lives in the pattern; a white material keeps it from being tinted
				// twice.
				color = Color.white;
			}
			if (ToonMaterials.Available)
			{
				var toon = ToonMaterials.GetOrCreate(color, pattern, true);
				return piece.glow ? GlowOf(toon, color) : toon;
			}

			// Fallback when the toon shader is not available.
			return new Material(Shader.Find("Standard") ?? Shader.Find("Sprites/Default"))
			{
				color = color,
				mainTexture = pattern,
				name = "Vetement"
			};
		}
	}

	/// <summary>Marks every garment object put on a body, so it can be found
	/// and removed again.</summary>
	public sealed class GarmentTag : MonoBehaviour
	{
		public bool HideWhenMounted;
	}

	/// <summary>Makes a <c>spin</c>/<c>pulse</c> piece live: a turn about its
	/// own z axis, or a breath of size. LateUpdate, on top of the pose, and only
	/// while the piece is visible.</summary>
	public sealed class GarmentLife : MonoBehaviour
	{
		/// <summary>Degrees about the piece's own local z axis per second.</summary>
		public float SpinDegreesPerSecond;
		/// <summary>Amplitude of the size pulse, as a fraction of the rest size.</summary>
		public float Pulse;
		public const float PulseHertz = 0.35f;
		Quaternion _rest;
		Vector3 _scale;
		float _phase, _angle;
		Renderer _renderer;
		void Start()
		{
			// Rest rotation and scale are taken in Start, so spin and pulse add to the placement
			// Dress gave, not to one another.
			_rest = transform.localRotation;
			_scale = transform.localScale;
			// A random phase keeps matching pieces from pulsing in step.
			_phase = UnityEngine.Random.value * Mathf.PI * 2;
			_renderer = GetComponent<Renderer>();
		}

		void LateUpdate()
		{
			// Time spent off screen does not move the angle on, so a piece takes up its spin again
			// from where it stopped.
			if (_renderer != null && !_renderer.isVisible) return;
			_angle = Mathf.Repeat(_angle + SpinDegreesPerSecond * Time.deltaTime, 360f);
			transform.localRotation = _rest * Quaternion.Euler(0f, 0f, _angle);
			if (Pulse > 0f) transform.localScale = _scale * Breath(Time.time, Pulse, _phase);
		}

		/// <summary>The size factor of a <c>pulse</c> piece: <c>1 + amplitude ·
		/// sin(ωt + φ)</c> with ω = 2π·<see cref="PulseHertz"/>.</summary>
		public static float Breath(float time, float amplitude, float phase)
		{
			// At 0.35 Hz one breath lasts about 2.86 s; an amplitude of 0.1 swings the size
			// between 0.9 and 1.1.
			return 1f + amplitude * Mathf.Sin(time * PulseHertz * Mathf.PI * 2f + phase);
		}
	}
}
