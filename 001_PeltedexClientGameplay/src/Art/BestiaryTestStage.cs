using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
	/// <summary>
	/// The bestiary, walkable: every monster of a zone lined up on stage, with
	/// one button per gesture for all of them at once.
	/// </summary>
	public sealed class BestiaryTestStage : MonoBehaviour
	{
		/// <summary>Six cases a row, 4.4 m apart both ways.</summary>
		public const int Columns = 6;
		public const float Spacing = 4.4f;

		readonly List<ActorAnimator> _actors = new();
		readonly List<Transform> _slots = new();
		readonly List<string> _keys = new();
		readonly HashSet<string> _missing = new();
		int _zone;
		bool _loop = true;
		bool _turn;
		bool _walk;
		float _clock;
		int _step;

		/// <summary>Attack, cast, get hit, victory — cycled every 2.2 s while
		/// the loop is on.</summary>
		static readonly ActorAnim[] Sequence =
		{
			ActorAnim.Attack, ActorAnim.Cast, ActorAnim.Hit, ActorAnim.Victory,
		};

		Camera _camera;

		void Start()
		{
			_camera = Camera.main;
			Rebuild();
		}

		/// <summary>Redraws the current zone; the switches work the same way,
		/// by rebuilding what is on stage rather than reaching into it.</summary>
		public void Rebuild()
		{
			// Walked backwards because destroying a child is deferred, yet the index stays valid
			// whichever way the children shift.
			for (var i = transform.childCount - 1; i >= 0; i--)
				Object.Destroy(transform.GetChild(i).gameObject);
			_actors.Clear();
			_slots.Clear();
			_keys.Clear();
			_missing.Clear();

			// Clamped so a stale zone index can never step outside the Monsters array.
			var zone = BestiaryZones.Monsters[Mathf.Clamp(_zone, 0, BestiaryZones.Monsters.Length - 1)];
			for (var i = 0; i < zone.Length; i++)
			{
				var key = zone[i];
				var slotGo = new GameObject("Case " + key);
				slotGo.transform.SetParent(transform, false);
				slotGo.transform.localPosition =
					BestiaryZones.SlotPosition(i, zone.Length, Columns, Spacing);
				// Turned off the camera axis, so a round head on a round body
				// does not read as one blob.
				slotGo.transform.localRotation = Quaternion.Euler(0f, 225f, 0f);

				// A monster with no model still gets its slot and label, marked by a red ring so
				// the gap shows on stage.
				if (ArtCatalog.TryAttachModel(slotGo.transform, ArtCatalog.MonsterKey(key), out var animator))
				{
					animator.SetMoving(_walk);
					_actors.Add(animator);
				}
				else
				{
					_missing.Add(key);
					ContactShadow.Ring(slotGo.transform, 0.6f, new Color(1f, 0.2f, 0.2f, 0.9f));
				}

				// _slots and _keys stay parallel, one entry per monster including missing ones;
				// _actors holds only the models that loaded.
				_slots.Add(slotGo.transform);
				_keys.Add(key);
			}

			if (_camera != null)
			{
				// Back enough that every row of the zone is in the frame.
				var rows = (zone.Length + Columns - 1) / Columns;
				// Grows with the row count and never drops below 5.5: 3 rows give 2.6 + 3 × 4.4 ×
				// 0.8 = 13.16.
				_camera.orthographicSize = Mathf.Max(5.5f, 2.6f + rows * Spacing * 0.8f);
			}
		}

		void Update()
		{
			if (_turn)
			{
				foreach (var t in _slots)
					t.Rotate(0f, 30f * Time.deltaTime, 0f, Space.World);
			}

			if (!_loop) return;
			_clock += Time.deltaTime;
			if (_clock < 2.2f) return;
			// Reset to zero rather than decremented, so a long frame fires one gesture and drops
			// the remainder.
			_clock = 0f;
			// _step keeps increasing, and the modulo wraps it onto the four gestures in turn.
			Play(Sequence[_step++ % Sequence.Length]);
		}

		void Play(ActorAnim anim)
		{
			foreach (var a in _actors)
				a.Play(anim);
		}

		void OnGUI()
		{
			GUILayout.BeginArea(new Rect(8f, 8f, 230f, Screen.height - 16f));
			GUILayout.Label("Bestiaire — zone");
			for (var i = 0; i < BestiaryZones.Names.Length; i++)
			{
				// The "Button" style turns the toggle into a button; the check against _zone
				// rebuilds only on a change, not every frame the toggle is drawn on.
				if (GUILayout.Toggle(_zone == i, BestiaryZones.Names[i], "Button") && _zone != i)
				{
					_zone = i;
					Rebuild();
				}
			}

			GUILayout.Space(8f);
			if (GUILayout.Button("Attaque")) Play(ActorAnim.Attack);
			if (GUILayout.Button("Incantation")) Play(ActorAnim.Cast);
			if (GUILayout.Button("Touché")) Play(ActorAnim.Hit);
			if (GUILayout.Button("Mort (puis Réinitialiser)")) Play(ActorAnim.Die);
			if (GUILayout.Button("Réinitialiser")) Rebuild();

			GUILayout.Space(8f);
			_loop = GUILayout.Toggle(_loop, "Gestes en boucle");
			_turn = GUILayout.Toggle(_turn, "Tourner");

			var walk = GUILayout.Toggle(_walk, "Marche");
			// Pushed to the actors only when the toggle flips, not every GUI pass.
			if (walk != _walk)
			{
				_walk = walk;
				foreach (var a in _actors) a.SetMoving(_walk);
			}

			var look = GUILayout.Toggle(MonsterLook.Enabled, "Pièces de signature");
			// A global switch; the stage is rebuilt so every model is made again under the new
			// setting.
			if (look != MonsterLook.Enabled) { MonsterLook.Enabled = look; Rebuild(); }

			if (GUILayout.Button("Effets : " + EffectsQuality.Label(EffectsQuality.Level)))
			{
				EffectsQuality.Set(EffectsQuality.Next(EffectsQuality.Level));
				// Quality applies when the garments are made, so the zone has to be rebuilt for it
				// to show.
				Rebuild();
			}
			GUILayout.EndArea();

			if (_camera == null) return;
			for (var i = 0; i < _slots.Count; i++)
			{
				var sp = _camera.WorldToScreenPoint(_slots[i].position);
				// A point behind the camera projects to a mirrored screen position, so it is
				// skipped.
				if (sp.z <= 0f) continue;
				var miss = _missing.Contains(_keys[i]);
				// A bare Label has no background, so it steals no clicks from
				// the controls behind it.
				var style = new GUIStyle(GUI.skin.label)
				{
					alignment = TextAnchor.UpperCenter,
					fontSize = 11,
				};
				style.normal.textColor = miss ? new Color(1f, 0.45f, 0.4f) : Color.white;
				// Two alternating rows, so neighbouring labels do not collide.
				GUI.Label(new Rect(sp.x - 80f, Screen.height - sp.y + 4f + i % 2 * 14f, 160f, 20f),
					miss ? _keys[i] + " (modèle absent)" : _keys[i], style);
			}
		}
	}
}
