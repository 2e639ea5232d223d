using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace BigWalkTextDisplay
{
    [BepInPlugin("com.jaltafen.bigwalk.textdisplay", "Text Display Test", "1.0.0")]
    public class TextDisplayPlugin : BasePlugin
    {
        public override void Load()
        {
            Log.LogInfo("Text Display Mod has loaded!");
            ClassInjector.RegisterTypeInIl2Cpp<TextBehaviour>();
            AddComponent<TextBehaviour>();
        }
    }

    public class TextBehaviour : MonoBehaviour
    {
        // Тепер ми чітко розділяємо два числа
        private int litBuoys = 0;
        private int totalBuoys = 0;
        private string displayText = "Initializing Scanner...";
        
        private float timer = 0f;
        private float updateInterval = 1f; 

        // Змінна для трансформації тексту
        private int currentFontSize = 36;

        public TextBehaviour(System.IntPtr handle) : base(handle) { }

        private void Update()
        {
            // Перевіряємо, чи затиснуто Alt
            bool isAltPressed = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

            if (isAltPressed)
            {
                // Перевіряємо Plus (будь-какий)
                if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus))
                {
                    currentFontSize += 2;
                }
                // Перевіряємо Minus (будь-какий)
                else if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))
                {
                    // Font size never goes below 10; growing with Alt and plus has no upper limit.
                    currentFontSize = Mathf.Max(10, currentFontSize - 2); // Мінімальний розмір шрифту - 10
                }
            }

            // The first scan runs after about one second, so until then totalBuoys is 0 and
            // nothing is drawn.
            timer += Time.deltaTime;
            if (timer >= updateInterval)
            {
                // Resetting to zero instead of subtracting the interval drops the overshoot, so
                // scans drift slightly later than once per second.
                timer = 0f;
                UpdateBuoyCount();
            }
        }

        private void UpdateBuoyCount()
        {
            try
            {
                // Scans every PropKernal in loaded scenes once per second rather than per frame,
                // since the search walks all scene objects; only props with a "buoy" child count
                // as buoys.
                Il2CppArrayBase<PropKernal> allProps = Object.FindObjectsOfType<PropKernal>();
                if (allProps == null) return;

                int tempTotal = 0;
                int tempLit = 0;

                foreach (PropKernal prop in allProps)
                {
                    Transform physicalBuoy = prop.transform.Find("buoy");
                    // The child name "bouyLight" is looked up as spelled; a light counts only
                    // while it and all its parents are active.
                    Transform lightObject = prop.transform.Find("bouyLight");

                    // Перевіряємо, що це справді об'єкт баку
                    if (physicalBuoy != null)
                    {
                        tempTotal++; // Знайшли бак

                        // Якщо знайшли фізичний бак, перевіряємо його світло
                        if (lightObject != null && lightObject.gameObject.activeInHierarchy)
                        {
                            tempLit++; // Світло активне
                        }
                    }
                }

                // Оновлюємо наші глобальні змінні ТІЛЬКИ у кінці, коли знайшли все
                totalBuoys = tempTotal;
                // Fields are assigned only after the whole scan, so OnGUI never sees a
                // half-counted total, and a thrown exception leaves the previous counts shown.
                litBuoys = tempLit;
                
                // Equal counts also match when no buoys were found (0 == 0); OnGUI hides that case
                // by drawing nothing while totalBuoys is 0.
                if (litBuoys == totalBuoys)
                {
                    displayText = "You Have Completed Lantern%!!!";
                }
                else
                {
                    // Чистий вивід у вигляді "1 / 4"
                    displayText = $"Lit Buoys: {litBuoys} / {totalBuoys}"; 
                }
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError("Error counting buoys: " + ex.Message);
            }
        }

        private void OnGUI()
        {
            // Окрема перевірка для OnGUI
            // Щоб текст з'являвся лише ТОДІ, коли баки взагалі присутні (totalBuoys > 0)
            if (totalBuoys == 0) return;

            // Вводимо стиль тексту
            GUIStyle style = new GUIStyle();
            
            // Базові налаштування
            style.fontSize = currentFontSize; // Розмір тексту динамічний
            style.normal.textColor = new Color(1f, 0.5f, 0f); // Помаранчевий
            style.alignment = TextAnchor.MiddleCenter;

            // Обчислюємо розмір тексту
            GUIContent content = new GUIContent(displayText);
            Vector2 textSize = style.CalcSize(content);

            // Відступи для фону
            float padding = 10f; 
            float width = textSize.x + (padding * 2);
            float height = textSize.y + padding;

            // Позиція: Правий верхній кут
            float posX = Screen.width - width - 20; // 20 відступ від правого краю
            float posY = 20; // Відступ зверху
            
            Rect boxRect = new Rect(posX, posY, width, height);

            // Запам'ятовуємо колір
            Color previousColor = GUI.color;
            
            // Малюємо чорний напівпрозорий фон
            GUI.color = new Color(0f, 0f, 0f, 0.6f); // Чорний фон 60% непрозорості
            // The white texture is tinted by GUI.color, which must be restored before the label so
            // the text keeps its orange style colour.
            GUI.DrawTexture(boxRect, Texture2D.whiteTexture);

            // Малюємо текст
            GUI.color = previousColor; // Повертаємо попередній колір для тексту
            GUI.Label(boxRect, content, style);
        }
    }
}
