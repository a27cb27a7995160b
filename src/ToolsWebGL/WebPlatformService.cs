using System;
using UnityEngine;
using org.ElvoMex.Core.Settings;

namespace org.ElvoMex.ToolsWebGL
{
    /// <summary>
    /// Тип платформы
    /// </summary>
    public enum PlatformType
    {
        Unknown,
        PC,
        iOS,
        Android,
        OtherMobile
    }

    /// <summary>
    /// Сервис для работы с платформенной детекцией в WebGL
    /// </summary>
    public class WebPlatformService: MonoBehaviour
    {
        #region Singleton

        /// <summary>
        /// Set by the first instance's Awake. Later instances destroy themselves, and OnDestroy
        /// clears the field only when the live instance goes away.
        /// </summary>
        public static WebPlatformService Instance;

        #endregion

        /// <summary>
        /// Always returns 0 here, so IsPlatformPWA depends only on the URL check.
        /// </summary>
        private static int IsPWA()
        {
            return 0;
        }

        #region Properties

        /// <summary>
        /// Stays Unknown until Start runs DetectPlatform, so every platform check below returns
        /// false before then.
        /// </summary>
        public PlatformType CurrentPlatform { get; private set; } = PlatformType.Unknown;
        public string UserAgent { get; private set; } = string.Empty;
        public bool IsMobileByUserAgent { get; private set; }
        /// <summary>
        /// Both detail objects start as default instances and are not reassigned in this class, so
        /// the getters below read those instances' values.
        /// </summary>
        public BrowserInfo BrowserDetails { get; private set; } = new BrowserInfo();

        public DetailedDeviceInfo DeviceDetails { get; private set; } = new DetailedDeviceInfo();

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            // Singleton pattern
            if (Instance == null)
            {
                Instance = this;
                // Keeps the service across scene loads, so the detected platform and the Instance
                // reference survive scene changes.
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                // Destroys the whole GameObject of the duplicate, including any other components
                // on it.
                Destroy(gameObject);
            }
        }

        private void Start()
        {
            DetectPlatform();
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Детекция платформы
        /// </summary>
        public void DetectPlatform()
        {
            // Detection uses only Unity's runtime platform. In a WebGL build the result is PC or
            // OtherMobile, never iOS or Android.
            CurrentPlatform = GetFallbackPlatform();
            
            // Published once per detection. The global flag reflects CurrentPlatform only as of
            // the last DetectPlatform call.
            GlobalModel.Set("IsMobile", IsMobile());
        }
        

        /// <summary>
        /// Парсинг строки платформы
        /// </summary>
        private PlatformType ParsePlatform(string platformString)
        {
            switch (platformString)
            {
                case "iOS": return PlatformType.iOS;
                case "Android": return PlatformType.Android;
                case "OtherMobile": return PlatformType.OtherMobile;
                case "PC": return PlatformType.PC;
                default: return PlatformType.Unknown;
            }
        }

        /// <summary>
        /// Определение платформы без JavaScript (fallback)
        /// </summary>
        private PlatformType GetFallbackPlatform()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    return PlatformType.iOS;
                case RuntimePlatform.Android:
                    return PlatformType.Android;
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.LinuxPlayer:
                    return PlatformType.PC;
                case RuntimePlatform.WebGLPlayer:
                    return Application.isMobilePlatform ? PlatformType.OtherMobile : PlatformType.PC;
                default:
                    return PlatformType.Unknown;
            }
        }

        #endregion

        #region Platform Checks

        /// <summary>
        /// Проверка, является ли платформа мобильной
        /// </summary>
        public bool IsMobile()
        {
            // OtherMobile counts as mobile here but not in IsMainMobile.
            return CurrentPlatform == PlatformType.Android || 
                   CurrentPlatform == PlatformType.iOS || 
                   CurrentPlatform == PlatformType.OtherMobile;
        }

        /// <summary>
        /// Проверка, является ли платформа главной мобильной (iOS или Android)
        /// </summary>
        public bool IsMainMobile()
        {
            return CurrentPlatform == PlatformType.Android || CurrentPlatform == PlatformType.iOS;
        }

        /// <summary>
        /// Проверка, является ли платформа ПК
        /// </summary>
        public bool IsPC()
        {
            return CurrentPlatform == PlatformType.PC;
        }

        /// <summary>
        /// Проверка, является ли платформа iOS
        /// </summary>
        public bool IsiOS()
        {
            return CurrentPlatform == PlatformType.iOS;
        }

        /// <summary>
        /// Проверка, является ли платформа Android
        /// </summary>
        public bool IsAndroid()
        {
            return CurrentPlatform == PlatformType.Android;
        }

        /// <summary>
        /// Проверка, является ли устройство проприетарным (другие мобильные платформы)
        /// </summary>
        public bool IsOtherMobile()
        {
            return CurrentPlatform == PlatformType.OtherMobile;
        }

        /// <summary>
        /// Проверка, является ли устройство планшетом
        /// </summary>
        public bool IsTablet()
        {
            // Exact, case-sensitive comparison. Any other platformType value makes IsTablet,
            // IsDesktop and IsMobilePhone all false.
            return BrowserDetails != null && BrowserDetails.platformType == "tablet";
        }

        /// <summary>
        /// Проверка, является ли устройство десктопом
        /// </summary>
        public bool IsDesktop()
        {
            return BrowserDetails != null && BrowserDetails.platformType == "desktop";
        }

        /// <summary>
        /// Проверка, является ли устройство телефоном
        /// </summary>
        public bool IsMobilePhone()
        {
            return BrowserDetails != null && BrowserDetails.platformType == "mobile";
        }

        /// <summary>
        /// Получение названия браузера
        /// </summary>
        public string GetBrowserName()
        {
            return BrowserDetails?.browserName ?? "Unknown";
        }

        /// <summary>
        /// Получение названия ОС
        /// </summary>
        public string GetOSName()
        {
            return BrowserDetails?.osName ?? "Unknown";
        }
        
        /// <summary>
        /// Получение размера экрана
        /// </summary>
        public Vector2Int GetScreenSize()
        {
            if (DeviceDetails != null)
                return new Vector2Int(DeviceDetails.width, DeviceDetails.height);
            
            return new Vector2Int(Screen.width, Screen.height);
        }

        /// <summary>
        /// Получение pixel ratio
        /// </summary>
        public float GetPixelRatio()
        {
            return DeviceDetails?.pixelRatio ?? 1.0f;
        }

        /// <summary>
        /// Получение aspect ratio
        /// </summary>
        public float GetAspectRatio()
        {
            return DeviceDetails?.aspectRatio ?? (float)Screen.width / Screen.height;
        }

        /// <summary>
        /// Получение ориентации экрана
        /// </summary>
        public string GetOrientation()
        {
            return DeviceDetails?.orientation ?? "unknown";
        }

        /// <summary>
        /// Проверка полноэкранного режима
        /// </summary>
        public bool IsFullscreen()
        {
            return DeviceDetails?.isFullscreen ?? false;
        }

        /// <summary>
        /// Проверка возможности запроса полноэкранного режима
        /// </summary>
        public bool CanRequestFullscreen()
        {
            return DeviceDetails?.canRequestFullscreen ?? false;
        }
        
        public static bool IsPlatformPWA()
        {
            // IsPWA() return 1 - PWA, 0 - not PWA. Also for android, because actual TWA/WebView
            // Для Android и WebView (TWA) также используем Application.absoluteURL
            return IsPWA() == 1 || Application.absoluteURL.Contains("pwa=true");
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Получение информации об устройстве в виде строки
        /// </summary>
        public string GetMobileType()
        {
            // These labels do not round-trip through ParsePlatform: PC becomes "Desktop" and
            // OtherMobile becomes "Other Mobile".
            switch (CurrentPlatform)
            {
                case PlatformType.iOS:
                    return "iOS";
                case PlatformType.Android:
                    return "Android";
                case PlatformType.OtherMobile:
                    return "Other Mobile";
                case PlatformType.PC:
                    return "Desktop";
                default:
                    return "Unknown";
            }
        }

        #endregion
    }
}
