/*
 * Checks that every page element the gamepad screen code reads from a page field has been set on
 * the pages the game built. FieldsRead walks a method's IL byte by byte and yields the field
 * behind each ldfld. The test gathers the running pages by following UserControl fields out from
 * the main page. It then scans the methods and constructors of every GamepadUI type and their
 * nested types, keeps the UIElement fields declared on a found page type, and asserts that none of
 * them is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows;
using System.Windows.Controls;
using XNAClient;
using Xunit;

namespace DarkQuest.Tests
{
    [Collection("Game")]
    public class PageTests
    {
        /// <summary>
        /// DeclaredOnly stops inherited members from being scanned again under every subclass.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Maps each opcode's Value to its OpCode, so a raw IL byte, or a 0xFE prefix plus the next
        /// byte, finds its opcode.
        /// </summary>
        private static readonly Dictionary<short, OpCode> Ops = typeof(OpCodes).GetFields().Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        private readonly GameFixture Fixture;

        public PageTests(GameFixture fixture)
        {
            Fixture = fixture;
        }

        // The fields a method's IL loads (ldfld).
        private static IEnumerable<FieldInfo> FieldsRead(MethodBase method)
        {
            // Methods with no body give an empty array, so nothing is yielded for them.
            byte[] il = method.GetMethodBody()?.GetILAsByteArray() ?? new byte[0];
            for (int i = 0; i < il.Length;)
            {
                OpCode op = Ops[il[i] == 0xFE ? (short)(0xFE00 | il[i + 1]) : il[i]];
                // Size covers only the opcode bytes, so i now points at the operand. For ldfld
                // that operand is a 4-byte field token resolved in the method's module.
                i += op.Size;
                if (op == OpCodes.Ldfld)
                    yield return method.Module.ResolveField(BitConverter.ToInt32(il, i));
                OperandType type = op.OperandType;
                // Skips the operand by its type: none 0 bytes, InlineVar 2, InlineI8 and InlineR
                // 8, and ShortInline forms 1 byte except ShortInlineR, which is 4. A switch skips
                // a 4-byte count plus 4 bytes per target, so three targets skip 16 bytes.
                // Everything else is 4 bytes.
                i += type == OperandType.InlineNone ? 0 : type == OperandType.InlineVar ? 2 : type == OperandType.InlineI8 || type == OperandType.InlineR ? 8
                    : type == OperandType.InlineSwitch ? 4 + 4 * BitConverter.ToInt32(il, i) : type != OperandType.ShortInlineR && type.ToString().StartsWith("ShortInline") ? 1 : 4;
            }
        }

        [Fact]
        public void EveryPageFieldTheGamepadScreensReadIsFound()
        {
            Fixture.BootToMainMenu();

            // The main page the game built and every control held in a field of a page.
            Dictionary<Type, object> pages = new Dictionary<Type, object>();
            Queue<object> queue = new Queue<object>(new object[] { App.Singleton.MainPage });
            while (queue.Count > 0)
            {
                object page = queue.Dequeue();
                // One instance is kept per type. Reaching a type again adds nothing, which also
                // ends cycles between controls.
                if (pages.TryAdd(page.GetType(), page))
                    foreach (FieldInfo field in page.GetType().GetFields(All & ~BindingFlags.Static))
                        if (typeof(UserControl).IsAssignableFrom(field.FieldType) && field.GetValue(page) != null)
                            queue.Enqueue(field.GetValue(page));
            }

            // Keeps only fields declared on a found page type whose type is a UIElement. Distinct
            // removes repeats from the many methods that read the same field.
            List<FieldInfo> read = typeof(GamepadUI).Assembly.GetTypes().Where(t => typeof(GamepadUI).IsAssignableFrom(t))
                .SelectMany(t => t.GetNestedTypes(All).Append(t))
                .SelectMany(t => t.GetMethods(All).Cast<MethodBase>().Concat(t.GetConstructors(All)))
                .SelectMany(FieldsRead).Where(f => pages.ContainsKey(f.DeclaringType) && typeof(UIElement).IsAssignableFrom(f.FieldType)).Distinct().ToList();

            // Guards the scan itself: if the IL walk found nothing, the emptiness check below
            // would pass without testing anything.
            Assert.Contains(read, f => f.Name == "ContinueGameText0");
            // A failure lists each null field as Type.Field.
            Assert.Empty(read.Where(f => f.GetValue(pages[f.DeclaringType]) == null).Select(f => f.DeclaringType.Name + "." + f.Name));
        }
    }
}
