/*
 * Console helpers for coloured output, numbered menus, prompted reads and yes/no questions. At
 * their core is the array-based ShowMenu, which prints code/text pairs and loops until a listed
 * code is typed. The params, array, list and enum overloads only flatten their input into parallel
 * code and text arrays for it, and ShowRatMenu can instead make a weighted automatic choice. The
 * second menu version wraps delegates in UserAction objects and numbers them in CreateMenu. It
 * runs any selections given after "--menu" on the command line, then repeats ShowMenu and the
 * chosen action until Exit or the end of input. Every blocking read of the menus and private
 * readers goes through ReadInputLine, so the end of input surfaces as EndOfStreamException instead
 * of a null line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Alsano.CommonUtils.Misc;

public static class ConsoleUtils
{
    public static void WriteLineColor(string value, ConsoleColor color)
    {
        // The previous colour is saved and restored after writing so later output keeps its
        // colour.
        ConsoleColor backUpColor = Console.ForegroundColor;
        Console.ForegroundColor = color;
        Console.WriteLine(value);
        Console.ForegroundColor = backUpColor;
    }

    #region menu

    /// <summary>
    ///  Use when trying to create legacy menu structure
    /// </summary>
    [Obsolete("Use CreateAndShowMenuInLoop method to create pretty menu in loop", false)]
    public static int ShowMenu(string title, int[] retcodes, string[] texts)
    {
        if (!string.IsNullOrEmpty(title))
            Console.WriteLine(title);
        PrintMenu(retcodes, texts);
        while (true)
        {
            string inputString = ReadInputLine();
            // Blank input is ignored silently and a lone "?" reprints the menu, so neither counts
            // as an error.
            if (inputString.Trim() == "") continue;

            if (inputString.Trim() == "?")
            {
                PrintMenu(retcodes, texts);
                continue;
            }

            int retVal;
            // Only a code present in retcodes is accepted; a number not listed, or text that is
            // not an int, prints Input Error and asks again.
            if (int.TryParse(inputString, out retVal) && retcodes.Any(val => val == retVal))
                return retVal;

            Console.WriteLine("Input Error");
        }
    }

    /// <summary>
    /// Codes and texts are paired by position, so texts needs at least as many entries as retcodes;
    /// the "?" line always comes first.
    /// </summary>
    private static void PrintMenu(int[] retcodes, string[] texts)
    {
        Console.WriteLine("?) Show menu again");
        for (int i = 0; i < retcodes.Length; i++)
            Console.WriteLine("{0}) {1}", retcodes[i], texts[i]);
    }

    public static int ShowMenu(string title, params object[] vals)
    {
        // vals alternates an int code and a string text, e.g. (1, "Add", 2, "Quit") gives codes 1
        // and 2; integer division drops a trailing unpaired element, and an element of another
        // type fails the cast.
        int cnt = vals.Length / 2;
        int[] retcodes = new int[cnt];
        string[] texts = new string[cnt];

        for (int i = 0; i < cnt; i++)
        {
            retcodes[i] = (int) vals[i * 2];
            texts[i] = (string) vals[i * 2 + 1];
        }

        return ShowMenu(title, retcodes, texts);
    }
    
    public static int ShowMenuForArray(string title, Array vals)
    {
        int cnt = vals.Length;
        int[] retcodes = new int[cnt];
        string[] texts = new string[cnt];

        for (int i = 0; i < cnt; i++)
        {
            // Codes are 0-based positions, so the returned code indexes vals directly.
            retcodes[i] = i;
            texts[i] = vals.GetValue(i).ToString();
        }

        return ShowMenu(title, retcodes, texts);
    }

    public static T SelectFromList<T>(string title, List<T> vals)
    {
        int cnt = vals.Count;
        // An empty list returns default(T) without showing a menu.
        if (cnt == 0)
        {
            return default(T);
        }
        
        int[] retcodes = new int[cnt];
        string[] texts = new string[cnt];

        for (int i = 0; i < cnt; i++)
        {
            // Codes start at 1, and the chosen code minus one is the list position, e.g. picking 2
            // returns vals[1].
            retcodes[i] = i + 1;
            texts[i] = vals[i].ToString();
        }

        var ret = ShowMenu(title, retcodes, texts);

        return vals[ret - 1];
    }

    public static int ShowMenu(string title, Type enumType)
    {
        if (!enumType.IsEnum)
            throw new Exception("Type Must Be Enum.");
        string[] names = Enum.GetNames(enumType);
        int[] codes = new int[names.Length];
        for (int i = 0; i < names.Length; i++)
            codes[i] = (int) Enum.Parse(enumType, names[i], true);
        return ShowMenu(title, codes, names);
    }

    #endregion

    #region read from command line
    
    public static DateTime ReadDate(string inputName, DateTime defaultTime)
    {
        var inputStr = ReadLine(inputName + " (Defualt is " + defaultTime.ToString() + ")");
        DateTime time;
        // Any input that fails to parse, including an empty line, yields the default.
        if (!DateTime.TryParse(inputStr, out time))
        {
            time = defaultTime;
        }

        return time;
    }

    public static TimeSpan ReadTimeSpan(string inputName, TimeSpan defaultTime)
    {
        var inputStr = ReadLine(inputName + " (Defualt is " + defaultTime.ToString() + ")");
        TimeSpan time;
        if (!TimeSpan.TryParse(inputStr, out time))
        {
            time = defaultTime;
        }

        return time;
    }

    public static int ReadInt(string inputName, int defaultInt)
    {
        var inputStr = ReadLine(inputName + " (Defualt is " + defaultInt.ToString() + ")");
        int value;
        if (!int.TryParse(inputStr, out value))
        {
            value = defaultInt;
        }

        return value;
    }

    public static string ReadLine(string inputName)
    {
        Console.Write("Insert {0}: ", inputName);
        // Returns the raw line, which is null at end of input, unlike the private readers that
        // throw.
        return Console.ReadLine();
    }
    
    public static long ReadLong(string inputName)
    {
        Console.Write("Insert {0}: ", inputName);
        // Only the first attempt shows this prompt; retries print just the error line.
        return ReadLongInt();
    }
    
    public static decimal ReadDecimal(string inputName)
    {
        Console.Write("Insert {0} (decimal): ", inputName);
        return ReadDecimal();
    }

    public static T SelectEnumMenu<T>(string title, Type enumType) where T : struct
    {
        if (!enumType.IsEnum)
        {
            Console.WriteLine("Error {0} not an enum type", enumType);
        }

        var names = Enum.GetNames(enumType);
        int[] ids = new int[names.Length];
        // Ids run 1..n in GetNames order, and the chosen id minus one picks the name that is
        // parsed back into T.
        int i = 1;
        foreach (var name in names)
        {
            ids[i - 1] = i;
            i++;
        }

        var result = ShowMenu(title, ids, names);

        return (T)Enum.Parse(enumType, names[result - 1]);
    }

    #endregion

    #region menu modified - Rat issues
    //                                m o d i f i e d   v e r s i o n    -    "Rat"

    /// <param name="retcodes">-1 means "random - chose one"</param>
    public static int ShowRatMenu(string title, bool isRatMode, uint minSleepTime, uint maxSleepTime, int[] retcodes,
        int[] probabilities, string[] texts)
    {
        // Counts entries with a non-negative code; only those can be picked, by the user or by the
        // random draw.
        var randomOptionsCount = 0;
        if (!string.IsNullOrEmpty(title))
            Console.WriteLine(title);
        for (int i = 0; i < retcodes.Length; i++)
        {
            Console.WriteLine("{0}) {1}", retcodes[i], texts[i]);
            if(retcodes[i] >= 0)
            {
                randomOptionsCount++;
            }
        }

        if (!isRatMode)
        {
            while (true)
            {
                int retVal;
                // Negative codes are rejected here, so a -1 entry is listed but can't be typed.
                if (int.TryParse(ReadInputLine(), out retVal) && retVal >= 0 && retcodes.Any(val => val == retVal))
                    return retVal;

                Console.WriteLine("Input Error");
            }
        }

        Random rand = new Random();
        // The pause is a random number of milliseconds from minSleepTime up to but not including
        // maxSleepTime; equal bounds sleep exactly that long, and a zero maximum skips it.
        if (maxSleepTime > 0 && minSleepTime <= maxSleepTime)
        {
            Thread.Sleep(rand.Next((int) minSleepTime, (int) maxSleepTime));
        }

        //      work only with the list of options that are not "random - chose one"
        int[] retOptions = new int[randomOptionsCount];
        string[] optionTexts = new string[randomOptionsCount];
        int[] totalProbabilities = new int[randomOptionsCount];
        int totalProbability = 0;
        
        // Builds running totals of the weights, e.g. weights 2, 3, 5 give 2, 5, 10; a draw in [0,
        // 10) then picks the first entry whose total is greater than the draw.
        for (int counter = 0, optionCounter = 0; counter < retcodes.Length; counter++)
        {
            // probabilities is read at the same position as retcodes, so the two arrays must be
            // parallel.
            if (retcodes[counter] >= 0)
            {
                retOptions[optionCounter] = retcodes[counter];
                optionTexts[optionCounter] = texts[counter];
                totalProbability += probabilities[counter];
                totalProbabilities[optionCounter] = totalProbability;
                optionCounter ++; 
            }
        }

        // Next(total) draws from 0 to total-1; if every weight is zero the draw is 0, no running
        // total exceeds it, and the exception below is reached.
        var chosenProbability = rand.Next(totalProbability);
        
        for (int i = 0; i < randomOptionsCount; i++)
        {
            // A draw equal to a boundary picks the later entry, e.g. 2 picks the second option
            // with weights 2, 3, 5, so each entry is picked for as many draws as its weight.
            if (totalProbabilities[i] > chosenProbability)
            {
                Console.WriteLine("Auto choice: ( {0} - {1} )", retOptions[i], optionTexts[i]);
                return retOptions[i];
            }
        }
        //      if we got here something is wrong

        throw new Exception("ConsoleUtils.ShowRatMenu() cannot choose a choice");
    }

    public static int ShowRatMenu(string title, bool isRatMode, uint minSleepTime, uint maxSleepTime,
        params object[] vals)
    {
        // vals comes in triples of code, weight and text, e.g. (1, 3, "Attack", -1, 0, "Random");
        // elements past the last full triple are ignored.
        int cnt = vals.Length / 3;
        int[] retCodes = new int[cnt];
        int[] probabilities = new int[cnt];
        string[] texts = new string[cnt];

        for (int i = 0; i < cnt; i++)
        {
            retCodes[i] = (int) vals[i * 3];
            probabilities[i] = (int) vals[i * 3 + 1];
            texts[i] = (string) vals[i * 3 + 2];
        }

        return ShowRatMenu(title, isRatMode, minSleepTime, maxSleepTime, retCodes, probabilities, texts);
    }

    #endregion

    #region MyRegion

    public static bool AskForUserConfirmation(string action)
    {
        // AskYesNoQuestion appends the question mark and the (Y/N) hint.
        return AskYesNoQuestion("are you sure you want to " + action);
    }
    
    public static bool AskYesNoQuestion(string question)
    {
        string ansToYn;
        do
        {
            Console.Write(question + "? (Y/N) ");
            ansToYn = ReadInputLine();
            // Matching ignores case but not surrounding spaces, so " y" repeats the prompt.
            switch (ansToYn.ToLower())
            {
                case "y":
                case "yes":
                    return true;
                case "n":
                case "no":
                    return false;
                default: continue;
            }
        } while (true);
    }
    
    public static int AskChoicesQuestion(string question, Dictionary<int,string> choices)
    {
        Console.WriteLine(question);
        var menu = new System.Text.StringBuilder();
        // Lines follow the dictionary's enumeration order.
        foreach(var kvp in choices)
        {
            menu.AppendLine(kvp.Key + ". " + kvp.Value);
        }
        Console.WriteLine(menu.ToString());
        bool isKnownChoice = false;
        int chosenValue = -1;
        do
        {
            // ReadLongInt keeps asking until a number parses, and this loop keeps asking until
            // that number is a key of choices.
            chosenValue = (int)ReadLongInt();
            isKnownChoice = choices.ContainsKey(chosenValue);

            if (!isKnownChoice) Console.WriteLine("Unknown Selection");
        } while (!isKnownChoice);

        return chosenValue;
    }

    #endregion

    #region private methods
    // The end of input throws, so a prompt that needs an answer does not ask again forever.
    private static string ReadInputLine() => Console.ReadLine() ?? throw new EndOfStreamException("Console input ended");

    /// <summary>
    /// Loops until a line parses as a long; the end of input throws from ReadInputLine instead of
    /// looping.
    /// </summary>
    private static long ReadLongInt()
    {
        long value = 0;
        var correctInput = false;
        while (!correctInput)
        {
            correctInput = long.TryParse(ReadInputLine(), out value);
            if (!correctInput) Console.WriteLine("input error - need a number");
        }
        
        return value;
    }

    private static decimal ReadDecimal()
    {
        decimal value = 0;
        var correctInput = false;
        while (!correctInput)
        {
            correctInput = decimal.TryParse(ReadInputLine(), out value);
            if (!correctInput) Console.WriteLine("input error - need a decimal number");
        }
        
        return value;
    }
    
    #endregion

    #region second version

    public class UserActionList
    {
        /// <summary>
        /// Filled in the order given, which CreateMenu later uses to number the entries.
        /// </summary>
        public List<UserAction> UserActions { get; private set; } = new List<UserAction>();
        
        /// <summary>
        /// menuObjects - can be of the following structure
        ///    Action, Action, Action, ...                           ->       MethodName converted from CamelCast to words
        ///    Action, string, Action, string, Action, string        ->       string will be considered as description of the next method
        /// </summary>
        public UserActionList(params  object[] menuObjects)
        {
            // A string is taken as the description of the element right after it, which ++i
            // consumes so the loop skips it; a trailing string with nothing after it throws
            // IndexOutOfRangeException.
            for (int i = 0; i < menuObjects.Length; i++)
            {
                var menuObject = menuObjects[i];
                Action action = menuObject as Action;
                string description = menuObject as string;

                if (action is not null)
                {
                    UserActions.Add(new UserAction(action));
                }
                else if (description is not null)
                {
                    action = menuObjects[++i] as Action;
                    UserActions.Add(new UserAction(description, action));
                }
                else
                {
                    // Any element that is neither an Action nor a string stops construction.
                    throw new Exception("Not supported type!!!");
                }
                    
            }
        }

        public UserActionList Add(UserAction action)
        {
            UserActions.Add(action);
            // Returns this list so calls chain, e.g. new UserActionList().Add(a).Add("Load", b).
            return this;
        }
        
        public UserActionList Add(Action action)
        {
            UserActions.Add(new UserAction(action));
            return this;
        }
        
        public UserActionList Add(string description, Action action)
        {
            UserActions.Add(new UserAction(description, action));
            return this;
        }
    } 
    
    public class UserAction
    {
        /// <summary>
        /// -1 marks an action not yet numbered; CreateMenu writes the assigned number back here, so
        /// it stays for later menus built from the same object.
        /// </summary>
        public int Index { get; internal set; } = -1;
        public string Description { get; private set; }
        public Action ActionFunction { get; private set; }


        /// <summary>
        /// The description is the delegate's method name passed through CamelCaseToWords.
        /// </summary>
        public UserAction(Action actionFunction) : this(actionFunction.Method.Name.CamelCaseToWords(), actionFunction)
        {
            
        }
        public UserAction(string description, Action actionFunction)
        {
            Description = description;
            ActionFunction = actionFunction;
        }
        
    }
    
    public static void CreateAndShowMenuInLoop(UserActionList actionsList, string[] args = null)
    {
        CreateAndShowMenuInLoop("Select Activity:", actionsList.UserActions, true, args);
    }
    
    public static void CreateAndShowMenuInLoop(string title, UserActionList actionsList, bool isToAddExitToMenu = true, string[] args = null)
    {
        CreateAndShowMenuInLoop(title, actionsList.UserActions, isToAddExitToMenu, args);
    }

    public static void CreateAndShowMenuInLoop(string title, List<UserAction> actionsList, bool isToAddExitToMenu, string[] args = null)
    {
        // Numbering happens before args are read, so the codes given after --menu match the codes
        // the menu shows.
        CreateMenu(actionsList, isToAddExitToMenu, out object[] actionMenuAsArray, out Dictionary<int, UserAction> actionsMap);

        // If the --menu selections include 0, the actions before it run and the interactive menu
        // is never shown.
        var isToExitAfterAction = ExecuteMenuItemAccordingToArgInput(actionsMap, args);
        if (isToExitAfterAction)
        {
            return;
        }
        
        ShowMenuInLoop(title, actionsMap, actionMenuAsArray, isToAddExitToMenu);
    }

    public static void CreateMenu(List<UserAction> actions, bool isToAddExitToMenu, out object[] menu)
    {
        CreateMenu(actions, isToAddExitToMenu, out menu, out var ignoredOut);
    }

    private static void CreateMenu(List<UserAction> actions, bool isToAddExitToMenu, out object[] menu, out Dictionary<int, UserAction> actionsMap)
    {
        actionsMap = new Dictionary<int, UserAction>();
        // Two array slots per entry, a code and then its text, the flat layout the params ShowMenu
        // expects.
        int menuSize = (isToAddExitToMenu ? 2 : 0) + actions.Count * 2;
        menu = new object[menuSize];
        var menuIndex = 0;
        
        var actionIndex = 0;

        // Exit takes code 0, so numbered actions then start at 1; without Exit the first action
        // gets 0.
        if (isToAddExitToMenu)
        {
            menu[menuIndex++] = 0;
            menu[menuIndex++] = "Exit";
            actionIndex++;
        }

        foreach (var action in actions)
        {
            // A preset Index resets the counter and later unset actions continue from it: with
            // Exit, actions A, B (Index 5) and C get codes 1, 5 and 6. Two actions with the same
            // code make actionsMap.Add throw ArgumentException.
            if (action.Index == -1)
            {
                action.Index = actionIndex;
            }
            else
            {
                actionIndex = action.Index;
            }
            menu[menuIndex++] = action.Index;
            menu[menuIndex++] = action.Description;
            actionsMap.Add(actionIndex, action);
            actionIndex++;
        }
    }

    private static void ShowMenuInLoop(string title, Dictionary<int, UserAction> actionsMap, object[] actionsMenu, bool isWithExit)
    {
        var exitFlag = false;
        while(exitFlag == false)
        {
            try
            {
                Console.WriteLine("-------------------------------------");
                // This overload also prints the "?" line and blocks until a listed code is typed.
                var actionNum= ShowMenu(title, actionsMenu);
                // Code 0 exits only when Exit was added; otherwise 0 runs the action numbered 0.
                exitFlag = actionNum == 0 && isWithExit;
                if (exitFlag == false)
                {
                    actionsMap[actionNum].ActionFunction();
                }
            }
            catch (EndOfStreamException)
            {
                // The end of input ends the loop as Exit does, since nothing more can be typed.
                exitFlag = true;
            }
            catch (Exception e)
            {
                // Any other exception from the menu or the action is printed and the menu is shown
                // again.
                Console.WriteLine("Exception occurred: "+ e);
            }
        }
    }

    #region args input
    /// <summary>
    /// Executes the menu options given after "--menu" in the command line arguments
    /// </summary>
    /// <returns>true if the menu should be exited</returns>
    private static bool ExecuteMenuItemAccordingToArgInput(Dictionary<int, UserAction> actionsMap, string[] args)
    {
        //  allow the following consoleCommands:
        //      > run_exe --menu 1,3,4
        //      > run_exe --menu 0              -> exit menu
        //

        try
        {

            // With no args, or no "--menu" entry (matched ignoring case), nothing runs and the
            // caller shows the menu.
            if (args is null || args.Any() == false)
            {
                return false;
            }
            
            var indexOfMenuSelection = args.Select((value, index) => new { index, value })
                                            .FirstOrDefault(item => item.value.ToLower().Equals("--menu"));

            if (indexOfMenuSelection is null)
            {
                return false;
            }

            // Only the argument right after the first --menu is read, split on commas; e.g.
            // "--menu 1,3,0" runs actions 1 and 3 and then returns true. A missing argument, a
            // non-integer or an unknown code throws.
            var actionsNum = args[indexOfMenuSelection.index + 1].Split(',').Select(int.Parse).ToList();
            

            foreach (var actionNum in actionsNum)
            {
                if(actionNum == 0)
                {
                    return true;
                }
                actionsMap[actionNum].ActionFunction();
            }
        }
        catch (Exception e)
        {
            // The arguments and the message are printed before the exception is rethrown to the
            // caller of CreateAndShowMenuInLoop.
            Console.WriteLine($"args: {String.Join(" ", args)};{Environment.NewLine}{e.Message}");
            throw;
        }

        return false;
    }
    #endregion
    #endregion
}
