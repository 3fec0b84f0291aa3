using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Slash.Unity.DataBind.Core.Presentation;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Builds the objects the game's scene would hold and reads, calls and sets values at context paths,
/// as the UI does through data binding.
/// </summary>
public class Scene
{
    public Updater Updater;
    public PlatformManager PlatformManager;
    public BaseStorage BaseStorage;
    public ContextHolder LoadingContextHolder;

    public static Scene Build()
    {
        var scene = new Scene();
        var storage = new GameObject("Storage");
        scene.BaseStorage = storage.AddComponent<BaseStorage>();
        storage.AddComponent<RemoteStorage>();

        scene.PlatformManager = new GameObject("Platform").AddComponent<PlatformManager>();

        var tracking = new GameObject("Tracking");
        var trackingComponent = tracking.AddComponent<Tracking>();
        trackingComponent.GoogleAnalytics = tracking.AddComponent<GoogleAnalyticsV4>();
        trackingComponent.PlatformManager = scene.PlatformManager;

        new GameObject("AssetBundles").AddComponent<SOLVETRAAssetBundlesLoader>();

        var consent = new GameObject("Consent");
        var popup = new GameObject("ConsentPopup");
        popup.transform.SetParent(consent.transform);
        consent.AddComponent<PersonalizedAdsConsent>().ConsentPopup = popup;

        var loading = new GameObject("LoadingUI");
        scene.LoadingContextHolder = loading.AddComponent<ContextHolder>();
        loading.SetActive(false);

        var transport = new GameObject("Transport").AddComponent<AnimatedTransportItemsSetter>();

        var root = new GameObject("Updater");
        root.AddComponent<ContextHolder>();
        scene.Updater = root.AddComponent<Updater>();
        scene.Updater.PlatformManager = scene.PlatformManager;
        scene.Updater.BaseStorage = scene.BaseStorage;
        scene.Updater.LoadingContextHolder = scene.LoadingContextHolder;
        scene.Updater.TransportItemsSetter = transport;

        // The board under the scaled canvas: it pans and zooms the camera; its tiles are made from the factory
        // contexts, one from the tile prefab each (the prefab stays inactive, as it is not in the scene).
        var canvas = new GameObject("Canvas");
        canvas.AddComponent<DpCanvasScaler>();
        var board = new GameObject("Board");
        board.transform.SetParent(canvas.transform, false);
        ((RectTransform)board.transform).sizeDelta = new Vector2(2000, 2000);
        board.AddComponent<DraggableBoard>().Cam = Camera.main;
        var tile = new GameObject("FactoryTile");
        tile.SetActive(false);
        tile.AddComponent<ContextHolder>();
        var draggable = tile.AddComponent<DraggableFactory>();
        draggable.Cam = Camera.main;
        draggable.UnitBackground = (RectTransform)new GameObject("Background").transform;
        draggable.UnitBackground.SetParent(tile.transform, false);
        var tiles = new GameObject("Tiles");
        tiles.transform.SetParent(board.transform, false);
        ((RectTransform)tiles.transform).sizeDelta = ((RectTransform)board.transform).sizeDelta;
        var positions = tiles.AddComponent<MIDEVIA.ProductionUnitPositionSetter>();
        positions.Prefab = tile;
        positions.Data = () => Ingame.Instance?.CoreGameViewContext?.FactoryContexts;
        Engine.BeforeSuspend = scene.settle;
        return scene;
    }

    /// <summary>Lets what remains of one real second since the game's last save pass, as it has on a phone before a pause or quit.</summary>
    void settle()
    {
        var rest = ((DateTime)member(member(Updater, "gameLoader"), "timeOfLastSave")).AddSeconds(1.01) - DateTime.Now;
        if (rest > TimeSpan.Zero) Thread.Sleep(rest);
    }

    public bool IsRunning { get { return Updater.IsGameRunning; } }

    /// <summary>Runs frames until the game is running or the loading screen shows an error.</summary>
    public bool RunUntilLoaded(float maxSeconds = 120f)
    {
        return Engine.RunUntil(() => IsRunning || (LoadingContextHolder.Context as LoadingContext)?.ShowErrorScreen == true, maxSeconds) && IsRunning;
    }

    object root(string name)
    {
        switch (name) {
            case "Ingame": return Ingame.Instance;
            case "Loading": return LoadingContextHolder.Context;
        }
        var go = Engine.Objects.FirstOrDefault(o => o.name == name);
        if (go == null) throw new ArgumentException("no root " + name);
        return go;
    }

    static object member(object obj, string name)
    {
        if (obj == null) throw new NullReferenceException("null before " + name);
        int index;
        if (int.TryParse(name, out index) && obj is IEnumerable)
            return ((IEnumerable)obj).Cast<object>().ElementAt(index);
        if (obj is GameObject) {
            var component = ((GameObject)obj).GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == name);
            if (component != null) return component;
        }
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
        var property = obj.GetType().GetProperty(name, flags);
        if (property != null) return property.GetValue(obj);
        var field = obj.GetType().GetField(name, flags);
        if (field != null) return field.GetValue(obj);
        throw new MissingMemberException(obj.GetType().Name, name);
    }

    public object Get(string path)
    {
        var parts = path.Split('.');
        object obj = root(parts[0]);
        foreach (var part in parts.Skip(1)) {
            obj = member(obj, part);
            if (obj is MemberInfo || obj is Assembly || obj is Module || obj is Delegate) throw new MemberAccessException(part + " is reflection");
        }
        return obj;
    }

    static object convert(string text, Type type)
    {
        if (text == "null") return null;
        if (type.IsEnum) return Enum.Parse(type, text);
        if (type == typeof(Vector3) || type == typeof(Vector2)) {
            var xyz = text.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).Concat(new[] { 0f, 0f }).ToArray();
            return type == typeof(Vector3) ? (object)new Vector3(xyz[0], xyz[1], xyz[2]) : new Vector2(xyz[0], xyz[1]);
        }
        return Convert.ChangeType(text, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
    }

    /// <summary>Calls the command method at the path, as a button's binding does.</summary>
    public object Call(string path, params string[] args)
    {
        int dot = path.LastIndexOf('.');
        object target = Get(path.Substring(0, dot));
        string name = path.Substring(dot + 1);
        var method = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .First(m => m.Name == name && m.GetParameters().Count(p => !p.IsOptional) <= args.Length && m.GetParameters().Length >= args.Length);
        var parameters = method.GetParameters();
        var values = parameters.Select((p, i) => i < args.Length ? convert(args[i], p.ParameterType) : p.DefaultValue).ToArray();
        return method.Invoke(target, values);
    }

    /// <summary>Sets the bound value at the path, as a toggle or slider does.</summary>
    public void Set(string path, string value)
    {
        int dot = path.LastIndexOf('.');
        object target = Get(path.Substring(0, dot));
        var property = target.GetType().GetProperty(path.Substring(dot + 1));
        property.SetValue(target, convert(value, property.PropertyType));
    }

    /// <summary>Presses a button component bound to the context at the path; "promo" marks a buy button that may offer the conversion promo.</summary>
    public void Press(string button, string path, bool promo = false)
    {
        var go = new GameObject(button);
        go.AddComponent<ContextHolder>().Context = Get(path);
        if (button == "ShowAdButton") {
            go.AddComponent<ShowAdButton>().OnClick();
        } else if (button == "BuyKredsButton") {
            var buy = go.AddComponent<BuyKredsButton>();
            buy.PlatformManager = PlatformManager;
            buy.CanTriggerConversionPromo = promo;
            buy.OnClick();
        } else {
            throw new ArgumentException("unknown button " + button);
        }
    }

    const int Moves = 5;

    /// <summary>Touches the target with fingers (pointer ids 0, 1, ...) and moves each by its offset over Moves frames, then
    /// lifts them, as the event system sends it.</summary>
    static void touch(MonoBehaviour target, Vector2[] at, Vector2[] by)
    {
        for (int f = 0; f < at.Length; f++)
            ((IInitializePotentialDragHandler)target).OnInitializePotentialDrag(new PointerEventData { pointerId = f, position = at[f] });
        for (int step = 1; step <= Moves; step++) {
            for (int f = 0; f < at.Length; f++)
                ((IDragHandler)target).OnDrag(new PointerEventData { pointerId = f, position = at[f] + by[f] * step / Moves, delta = by[f] / Moves });
            Engine.Step();
        }
        for (int f = 0; f < at.Length; f++)
            ((IEndDragHandler)target).OnEndDrag(new PointerEventData { pointerId = f, position = at[f] + by[f] });
    }

    /// <summary>Drags the board tile bound to the context at the path by an offset in screen pixels.</summary>
    public void Drag(string path, float dx, float dy)
    {
        var context = Get(path);
        var tile = Engine.Objects.Select(o => o.GetComponent<DraggableFactory>())
            .FirstOrDefault(d => d != null && d.gameObject.activeInHierarchy && d.GetComponent<ContextHolder>().Context == context);
        if (tile == null) throw new ArgumentException("no tile for " + path);
        touch(tile, new[] { (Vector2)tile.transform.position }, new[] { new Vector2(dx, dy) });
    }

    static DraggableBoard board { get { return Engine.Objects.Select(o => o.GetComponent<DraggableBoard>()).First(b => b != null); } }

    static Vector2 centre { get { return new Vector2(Camera.main.pixelWidth / 2f, Camera.main.pixelHeight / 2f); } }

    /// <summary>Pans the board with one finger moved by an offset in screen pixels.</summary>
    public void Pan(float dx, float dy)
    {
        touch(board, new[] { centre }, new[] { new Vector2(dx, dy) });
    }

    /// <summary>Pinches the board with two fingers, 400 pixels apart about the centre, moved apart by a distance (together
    /// when negative).</summary>
    public void Pinch(float distance)
    {
        var apart = new Vector2(200, 0);
        var by = new Vector2(distance / 2, 0);
        touch(board, new[] { centre - apart, centre + apart }, new[] { by * -1, by });
    }
}
