// The build settings and what each scene holds, as the scene files would hold it (root objects, serialized fields).
using System;
using System.IO;
using System.Reflection;
using Peltedex.Client.Core;
using Peltedex.Client.Data;
using Peltedex.Client.Gameplay;
using Peltedex.Client.Gameplay.Art;
using Peltedex.Client.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Peltedex.Player
{
    public static class Scenes
    {
        static PanelSettings s_Panel;

        /// <summary>The scenes in build order.</summary>
        public static void AddToBuild()
        {
            SceneManager.AddToBuild(SceneNames.Boot, Boot);
            SceneManager.AddToBuild(SceneNames.Login, Login);
            SceneManager.AddToBuild(SceneNames.CharacterSelect, CharacterSelect);
            SceneManager.AddToBuild(SceneNames.World, World);
            SceneManager.AddToBuild("AssetTestStage", AssetStage);
            SceneManager.AddToBuild("BestiaryTestStage", BestiaryStage);
            SceneManager.AddToBuild("SpellVfxTestStage", SpellVfxStage);
            SceneManager.AddToBuild("InterfaceGallery", Gallery);
        }

        static void Boot()
        {
            new GameObject("GameApp").AddComponent<GameApp>(app =>
            {
                Set(app, "development", Asset<EnvironmentConfig>("Development"));
                Set(app, "production", Asset<EnvironmentConfig>("Production"));
                Set(app, "classCatalog", Asset<ClassCatalog>("ClassCatalog"));
            });
            GameObject boot = new GameObject("Boot");
            boot.AddComponent<UIDocument>(document => View(document, "UI/Boot", 0));
            boot.AddComponent<BootScreen>();
        }

        static void Login()
        {
            MainCamera();
            GameObject login = new GameObject("Login");
            login.AddComponent<UIDocument>(document => View(document, "UI/Login", 0));
            login.AddComponent<LoginScreen>();
        }

        static void CharacterSelect()
        {
            MainCamera();
            UIDocument list = new GameObject("CharacterList").AddComponent<UIDocument>(document => View(document, "UI/CharacterList", 0));
            UIDocument create = new GameObject("CharacterCreate").AddComponent<UIDocument>(document => View(document, "UI/CharacterCreate", 1));
            new GameObject("CharacterSelect").AddComponent<CharacterSelectScreen>(screen =>
            {
                Set(screen, "listDocument", list);
                Set(screen, "createDocument", create);
                Set(screen, "cardTemplate", Resources.Load<VisualTreeAsset>("UI/CharacterCard"));
            });
        }

        /// <summary>
        /// The world: the sun (the scene's lighting sun), the isometric main camera, the world view, the HUD and its
        /// document, the click-to-move input and the bootstrap that joins them to the zone session.
        /// </summary>
        static void World()
        {
            Sun();
            GameObject camera = MainCamera();
            camera.AddComponent<AudioListener>();
            IsoCameraRig cameraRig = camera.AddComponent<IsoCameraRig>();
            WorldView worldView = new GameObject("WorldView").AddComponent<WorldView>();
            GameObject hudObject = new GameObject("WorldHud");
            hudObject.AddComponent<UIDocument>(document => View(document, "UI/WorldHud", 0));
            WorldHud hud = hudObject.AddComponent<WorldHud>();
            new GameObject("ClickToMove").AddComponent<ClickToMove>(click =>
            {
                Set(click, "worldCamera", camera.GetComponent<Camera>());
                Set(click, "worldView", worldView);
                Set(click, "hud", hud);
            });
            new GameObject("WorldBootstrap").AddComponent<WorldBootstrap>(bootstrap =>
            {
                Set(bootstrap, "worldView", worldView);
                Set(bootstrap, "hud", hud);
                Set(bootstrap, "cameraRig", cameraRig);
            });
        }

        /// <summary>The catalogue bench: a camera before the row of models, a light, the stage and its inspector values.</summary>
        static void AssetStage()
        {
            MainCamera().transform.position = new Vector3(0f, 1.5f, -8f);
            Sun();
            new GameObject("AssetTestStage").AddComponent<AssetTestStage>(stage =>
            {
                Set(stage, "secondsPerAnimation", 1.6f);
                Set(stage, "face", 0);
                Set(stage, "hair", 0);
                Set(stage, "skinTone", 0);
                Set(stage, "hairColor", 0);
                Set(stage, "outfitColor", 0);
            });
        }

        /// <summary>The bestiary bench: an orthographic camera looking down on the stage, a light, the stage.</summary>
        static void BestiaryStage()
        {
            GameObject camera = MainCamera();
            camera.transform.SetPositionAndRotation(new Vector3(0f, 20f, -20f), Quaternion.Euler(45f, 0f, 0f));
            camera.GetComponent<Camera>().orthographic = true;
            Sun();
            new GameObject("BestiaryTestStage").AddComponent<BestiaryTestStage>();
        }

        /// <summary>The spell-effect bench: the isometric camera rig (the stage frames its board with it), a light, the stage.</summary>
        static void SpellVfxStage()
        {
            MainCamera().AddComponent<IsoCameraRig>();
            Sun();
            new GameObject("SpellVfxTestStage").AddComponent<SpellVfxTestStage>();
        }

        /// <summary>The interface bench: the gallery and its UIDocument, which the gallery fills with a view of its own.</summary>
        static void Gallery()
        {
            GameObject gallery = new GameObject("InterfaceGallery");
            gallery.AddComponent<UIDocument>(document => View(document, null, 0));
            gallery.AddComponent<InterfaceGallery>();
        }

        static void Sun()
        {
            GameObject sun = new GameObject("Directional Light");
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            RenderSettings.sun = sun.AddComponent<Light>(light =>
            {
                light.type = LightType.Directional;
                light.color = new Color(1f, 0.96f, 0.88f);
                light.intensity = 1f;
                light.shadows = LightShadows.Soft;
            });
        }

        static GameObject MainCamera()
        {
            GameObject camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            return camera;
        }

        static void View(UIDocument document, string view, float sortingOrder)
        {
            if (s_Panel == null)
            {
                // The panel asset scales with the screen from the reference UiScale works on (1920x1080, match 0.5).
                s_Panel = ScriptableObject.CreateInstance<PanelSettings>();
                s_Panel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
                s_Panel.referenceResolution = UiScale.Reference;
                s_Panel.match = UiScale.Match;
            }
            document.panelSettings = s_Panel;
            document.visualTreeAsset = view != null ? Resources.Load<VisualTreeAsset>(view) : null;
            document.sortingOrder = sortingOrder;
        }

        /// <summary>A scene's asset reference: the asset's serialized fields, kept as JSON in Assets/ next to the player.</summary>
        static T Asset<T>(string name) where T : ScriptableObject, new()
        {
            T asset = ScriptableObject.CreateInstance<T>();
            JsonUtility.FromJsonOverwrite(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", name + ".json")), asset);
            asset.name = name;
            return asset;
        }

        /// <summary>Sets a serialized field, private ones too, as the scene file does before Awake.</summary>
        static void Set(object component, string field, object value)
        {
            FieldInfo info = component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingFieldException(component.GetType().Name, field);
            info.SetValue(component, value);
        }
    }
}
