// The build settings and what each scene holds, as the scene files would hold it (root objects, serialized fields).
using System;
using System.IO;
using System.Reflection;
using Peltedex.Client.Core;
using Peltedex.Client.Data;
using Peltedex.Client.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Peltedex.Player
{
    public static class Scenes
    {
        static PanelSettings s_Panel;

        /// <summary>Only the scenes that exist; 03_World follows in build order.</summary>
        public static void AddToBuild()
        {
            SceneManager.AddToBuild(SceneNames.Boot, Boot);
            SceneManager.AddToBuild(SceneNames.Login, Login);
            SceneManager.AddToBuild(SceneNames.CharacterSelect, CharacterSelect);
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

        static void MainCamera()
        {
            GameObject camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
        }

        static void View(UIDocument document, string view, float sortingOrder)
        {
            s_Panel ??= ScriptableObject.CreateInstance<PanelSettings>();
            document.panelSettings = s_Panel;
            document.visualTreeAsset = Resources.Load<VisualTreeAsset>(view);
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
