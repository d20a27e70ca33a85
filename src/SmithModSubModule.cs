/*
 * Acts as the game's entry point for the module through MBSubModuleBase. On load it initializes
 * the recipe manager, turns on UIExtenderEx XML dumping, applies every Harmony patch in this
 * assembly, and registers and enables the assembly with UIExtenderEx so its prefab extensions are
 * picked up. Each setup step after the manager has its own try/catch, so a failure is logged and
 * the next step still runs. On game start it shows an in-game message only when IsLoaded is set.
 * On unload it disables the extender, removes the Harmony patches and clears the static state.
 */
using Bannerlord.UIExtenderEx;
using Bannerlord.UIExtenderEx.ViewModels;
using HarmonyLib;
using System;
using System.Reflection;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace SmithMod
{
    public class SmithModSubModule : MBSubModuleBase
    {
        public const string ModUniqueId = "com.smithmod.core";
        public const string ModName = "SmithMod";
        public const string ModVersion = "0.0.1";

        public static Harmony HarmonyInstance { get; private set; }

        public static SmithModSubModule Instance { get; private set; }
        public static bool IsLoaded { get; private set; }
        private UIExtender _uiExtender;

        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();
            Instance = this;
            IsLoaded = false;
            // This call runs outside any try block, so an exception here leaves OnSubModuleLoad
            // before Harmony and the UI extender are set up.
            SmithMod.Managers.RecipeManager.Initialize();
            LogInfo("===== 模组开始加载 =====");

            try
            {
                UIExtenderExSettings.Instance.DumpXML = true;
                LogInfo("已开启 Prefab XML 导出调试模式");
            }
            catch (Exception ex)
            {
                LogError("开启XML导出失败", ex);
            }

            try
            {
                HarmonyInstance = new Harmony(ModUniqueId);
                // UnpatchAll uses the ModUniqueId Harmony id on unload to remove these patches.
                HarmonyInstance.PatchAll(Assembly.GetExecutingAssembly());
                LogInfo("Harmony 补丁全部注册完成");
            }
            catch (Exception ex)
            {
                LogError("Harmony 初始化失败", ex);
            }

            try
            {
                _uiExtender = UIExtender.Create(ModName);
                _uiExtender.Register(Assembly.GetExecutingAssembly());
                // Enable comes after Register so the extensions just registered are applied.
                _uiExtender.Enable();
                LogInfo("UI 扩展系统初始化完成，Mixin与Prefab扩展已全部注册");
            }
            catch (Exception ex)
            {
                LogError("UI 扩展初始化失败", ex);
            }

            // IsLoaded is set even when a guarded step above failed; it only records that this
            // method reached its end, and OnGameStart checks it.
            IsLoaded = true;
            LogInfo("===== 模组加载流程结束 =====");
        }

        protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
            base.OnGameStart(game, gameStarterObject);
            if (!IsLoaded) return;

            try
            {
                InformationManager.DisplayMessage(new InformationMessage($"[{ModName} v{ModVersion}] 锻造模组已成功加载！", Colors.Green));
                LogInfo("游戏会话启动，模组已在游戏内生效");
            }
            catch (Exception ex)
            {
                LogError("游戏启动阶段模组初始化失败", ex);
            }
        }

        protected override void OnSubModuleUnloaded()
        {
            base.OnSubModuleUnloaded();
            LogInfo("开始卸载模组，清理所有资源");

            if (_uiExtender != null)
            {
                try
                {
                    _uiExtender.Disable();
                    _uiExtender = null;
                    LogInfo("UI 扩展资源已释放");
                }
                catch (Exception ex)
                {
                    LogError("UI 扩展资源释放失败", ex);
                }
            }

            if (HarmonyInstance != null)
            {
                try
                {
                    // Passing the id removes only the patches applied under ModUniqueId, so
                    // patches made under other Harmony ids stay in place.
                    HarmonyInstance.UnpatchAll(ModUniqueId);
                    HarmonyInstance = null;
                    LogInfo("Harmony 补丁已全部卸载");
                }
                catch (Exception ex)
                {
                    LogError("Harmony 补丁卸载失败", ex);
                }
            }

            IsLoaded = false;
            Instance = null;
            LogInfo("模组已完全卸载，所有资源已清理");
        }

        public static void LogInfo(string message) => Debug.Print($"[{ModName} v{ModVersion}] {message}", 0, Debug.DebugColor.Green);

        /// <summary>
        /// Prints the message with the exception's message and stack trace in red, then the inner
        /// exception's message and trace if there is one. Deeper inner exceptions are not printed.
        /// </summary>
        public static void LogError(string message, Exception ex)
        {
            Debug.Print($"[{ModName} v{ModVersion}] [错误] {message}: {ex.Message}", 0, Debug.DebugColor.Red);
            Debug.Print($"异常堆栈: {ex.StackTrace}", 0, Debug.DebugColor.Red);
            if (ex.InnerException != null)
            {
                Debug.Print($"内部异常: {ex.InnerException.Message}", 0, Debug.DebugColor.Red);
                Debug.Print($"内部异常堆栈: {ex.InnerException.StackTrace}", 0, Debug.DebugColor.Red);
            }
        }
    }
}
