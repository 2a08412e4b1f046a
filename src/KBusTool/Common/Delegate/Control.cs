/*
 * Lets code on any thread set properties of Windows Forms controls and status-strip items by
 * passing them as plain objects. Each nested static class covers one control type. Each setter
 * first converts its input to the property's type. It then asks the control, or the owning
 * StatusStrip for strip items, whether InvokeRequired is true. If so, it wraps itself in GetValue2
 * or GetValue3 and hands that to Invoke, so the same method runs again on the UI thread and
 * assigns the property there. Failures reach the caller as base Exception objects that carry only
 * a message text.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace JALRATIX.KBusTool.Common.Delegate
{
    /// <summary>
    /// The nested classes Button, TextBox, TableLayoutPanel, StatusStrip, TabControl, ListView and
    /// ProgressBar share names with Windows Forms types and hide them inside this class. That is
    /// why the code spells those types as System.Windows.Forms.X; an unqualified name would bind to
    /// the nested class.
    /// </summary>
    public static class Control
    {
        /// <summary>
        /// Matches the signature of every two-argument setter, so a setter can build one of these
        /// from its own method group and pass it to Invoke with an object[] of exactly two entries
        /// in parameter order.
        /// </summary>
        delegate void GetValue2(object control, object value);
        /// <summary>
        /// Used by the three-argument setters: the StatusStrip item setters (parent, child, value)
        /// and ListView.SetSubItemsText (control, position, text). The object[] given to Invoke
        /// must hold three entries in that order.
        /// </summary>
        delegate void GetValue3(object controlParent, object controlChild, object value);
        /// <summary>
        /// 委托访问Button控件
        /// </summary>
        public static class Button
        {
            /// <summary>
            /// 设置Text值
            /// </summary>
            /// <param name="control">Button对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetText(object control, object value)
            {
                // The value is converted before the control is touched, so a bad value fails here
                // whatever the control is. For example, an int 5 becomes "5"; a null value throws
                // NullReferenceException at ToString.
                string str = string.Empty;
                try
                {
                    str = value.ToString();
                }
                catch (Exception error)
                {
                    // Rethrows as a base Exception that copies only the message, so callers cannot
                    // catch by the original exception type and the original stack trace is not
                    // carried along.
                    throw new Exception(error.Message);
                }
                try
                {
                    // `as` yields null both for a null argument and for an object of another type.
                    // In either case the next line throws NullReferenceException, and the catch
                    // below turns that into the wrong-type message.
                    System.Windows.Forms.Button btn = control as System.Windows.Forms.Button;
                    // True when the caller is on a thread other than the one that created the
                    // button's window handle. If the handle does not exist yet, Windows Forms
                    // reports false, and the assignment below runs on the calling thread.
                    if (btn.InvokeRequired)
                    {
                        GetValue2 d = new GetValue2(SetText);
                        // Invoke runs the delegate on the UI thread and blocks this thread until
                        // it returns. The re-entered call gets the original control and value,
                        // converts the value again, sees InvokeRequired as false and takes the
                        // else branch.
                        btn.Invoke(d, new object[] { control, value });
                    }
                    else
                    {
                        btn.Text = str;
                    }
                }
                catch
                {
                    // This bare catch replaces any exception from the block with the wrong-type
                    // text. That includes one thrown by the marshalled call or by the property
                    // setter, so a correct Button can still produce this message.
                    throw new Exception("错误：只能委托调用[System.Windows.Forms.Button]类型的对象");
                }
            }
            /// <summary>
            /// 设置Enable值
            /// </summary>
            /// <param name="control">Button对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetEnable(object control, object value)
            {
                bool is_enabled = false;
                try
                {
                    // Convert.ToBoolean gives false for null, true or false for nonzero or zero
                    // numbers, and parses "True" or "false" strings. A string such as "1" throws
                    // FormatException, which leaves as a plain Exception with that message.
                    is_enabled = Convert.ToBoolean(value);
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.Button btn = control as System.Windows.Forms.Button;
                    if (btn.InvokeRequired)
                    {
                        GetValue2 d = new GetValue2(SetEnable);
                        btn.Invoke(d, new object[] {control,value });
                    }
                    else
                    {
                        // Runs only on the UI thread, either directly or via the re-entered call
                        // above.
                        btn.Enabled = is_enabled;
                    }
                }
                catch
                {
                    throw new Exception("错误：只能委托调用[System.Windows.Forms.Button]类型的对象");
                }
            }
            /// <summary>
            /// 设置ForeColor颜色值
            /// </summary>
            /// <param name="control">Button对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetForeColor(object control, object value)
            {
                Color forecolor = new Color();
                try
                {
                    // This is an unboxing cast, so value must be a boxed Color. Null throws
                    // NullReferenceException, and anything else, including a color name string,
                    // throws InvalidCastException before the button is looked at.
                    forecolor = (Color)value;
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.Button btn = control as System.Windows.Forms.Button;
                    if (btn.InvokeRequired)
                    {
                        GetValue2 d = new GetValue2(SetForeColor);
                        // The delegate receives the original boxed value, not forecolor, so the
                        // UI-thread call unboxes it again.
                        btn.Invoke(d, new object[] {control,value });
                    }
                    else
                    {
                        btn.ForeColor = forecolor;
                    }
                }
                catch
                {
                    throw new Exception("错误：只能委托调用[System.Windows.Forms.Button]类型的对象");
                }
            }
            /// <summary>
            /// 设置Image值
            /// </summary>
            /// <param name="control">Button对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetImage(object control, object value)
            {
                Image image = null;
                try
                {
                    // A reference cast: null passes through, so SetImage(button, null) clears the
                    // image. A non-Image object throws InvalidCastException, reported with its own
                    // message.
                    image = (Image)value;
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.Button btn = control as System.Windows.Forms.Button;
                    if (btn.InvokeRequired)
                    {
                        GetValue2 d = new GetValue2(SetImage);
                        btn.Invoke(d, new object[] {control,value });
                    }
                    else
                    {
                        // The Image object is assigned as-is and shared with the caller; this
                        // method does not copy or dispose it.
                        btn.Image = image;
                    }
                }
                catch
                {
                    throw new Exception("错误：只能委托调用[System.Windows.Forms.Button]类型的对象");
                }
            }
        }
        /// <summary>
        /// 委托访问TextBox控件
        /// </summary>
        public static class TextBox
        {
            /// <summary>
            /// 设置Text值
            /// </summary>
            /// <param name="control">TextBox对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetText(object control, object value)
            {
                string str = string.Empty;
                try
                {
                    // Same flow as Button.SetText, applied to a TextBox: ToString on the value,
                    // then marshal or assign.
                    str = value.ToString();
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    // A null or non-TextBox control gives null here, and the InvokeRequired access
                    // below then throws into the wrong-type catch.
                    System.Windows.Forms.TextBox textbox = control as System.Windows.Forms.TextBox;
                    if (textbox.InvokeRequired)
                    {
                        GetValue2 d = new GetValue2(SetText);
                        textbox.Invoke(d, new object[] {control,value });
                    }
                    else
                    {
                        textbox.Text = str;
                    }
                }
                catch
                {
                    throw new Exception("错误：只能委托调用[System.Windows.Forms.TextBox]类型的对象");
                }
            }
        }

        /// <summary>
        /// 委托访问Label控件
        /// </summary>
        public static class Lable
        {
            /// <summary>
            /// 设置Text值
            /// </summary>
            /// <param name="control">Label对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetText(object control, object value)
            {
                string str = string.Empty;
                try
                {
                    // Same conversion as the other SetText methods; a null value fails here with
                    // NullReferenceException's message.
                    str = value.ToString();
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    // Label needs no qualification because the nested class is spelled Lable and
                    // does not hide the Windows Forms type.
                    Label lable = control as Label;
                    if (lable.InvokeRequired)
                    {
                        GetValue2 d = new GetValue2(SetText);
                        lable.Invoke(d, new object[] {control,value });
                    }
                    else
                    {
                        lable.Text = str;
                    }
                }
                catch
                {
                    // As with the other single-control setters, any failure after conversion,
                    // including one inside Invoke, surfaces with this wrong-type text.
                    throw new Exception("错误：只能委托调用[System.Windows.Forms.Label]类型的对象");
                }
            }
        }

        /// <summary>
        /// 委托访问TableLayoutPanel控件
        /// </summary>
        public static class TableLayoutPanel
        {
            /// <summary>
            /// 设置Visible值
            /// </summary>
            /// <param name="control">TableLayoutPanel对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetVisible(object control, object value)
            {
                bool is_visiable = false;
                try
                {
                    // Same Convert.ToBoolean rules as Button.SetEnable: null means hide, and
                    // strings must read "True" or "False".
                    is_visiable = Convert.ToBoolean(value);
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.TableLayoutPanel tlbpanel = control as System.Windows.Forms.TableLayoutPanel;
                    if (tlbpanel.InvokeRequired)
                    {
                        GetValue2 d = new GetValue2(SetVisible);
                        // The whole panel, and with it every child laid out in it, is shown or
                        // hidden on the UI thread.
                        tlbpanel.Invoke(d, new object[] {control,value });
                    }
                    else
                    {
                        tlbpanel.Visible = is_visiable;
                    }
                }
                catch
                {
                    throw new Exception("错误：只能委托调用[System.Windows.Forms.TableLayoutPanel]类型的对象");
                }
            }
        }

        /// <summary>
        /// 委托访问StatusStrip控件
        /// </summary>
        public static class StatusStrip
        {
            /// <summary>
            /// 设置StatusStrip中的子ToolStripStatusLabel对象Text值
            /// </summary>
            /// <param name="controlParent">StatusStrip对象</param>
            /// <param name="controlChild">控件子ToolStripStatusLabel对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetStatusLabelText(object controlParent, object controlChild, object value)
            {
                string str = string.Empty;
                try
                {
                    // The text is formed once here on the calling thread, and again when the
                    // method re-enters on the UI thread.
                    str = value.ToString();
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.StatusStrip statusstrip = null;
                    ToolStripStatusLabel toolstripstatuslabel = null;
                    try
                    {
                        // The cast throws for a parent of another type, and this catch turns that
                        // into the wrong-type message. A null parent passes as null.
                        statusstrip = (System.Windows.Forms.StatusStrip)controlParent;
                    }
                    catch
                    {
                        throw new Exception("错误：只能委托调用[System.Windows.Forms.StatusStrip]类型的对象");
                    }
                    try
                    {
                        // The same applies to the child: a wrong type gives the wrong-type
                        // message.
                        toolstripstatuslabel = (ToolStripStatusLabel)controlChild;
                    }
                    catch
                    {
                        throw new Exception("错误：只能委托调用[System.Windows.Forms.ToolStripStatusLabel]类型的对象");
                    }
                    //检查父控件StatusStrip中是否存在这个toolstripstatuslabel子类型的控件
                    bool bEnabled = false;
                    try
                    {
                        // The string indexer of the strip's Items looks the child up by Name and
                        // yields null when no item has that name, so reading Enabled then throws.
                        // The value read is used only as this membership test. Because the match
                        // is by Name alone, a different label object that shares the name of an
                        // item in the strip also passes.
                        bEnabled = statusstrip.Items[toolstripstatuslabel.Name].Enabled;
                    }
                    catch
                    {
                        // If the parent or child is null, the lookup above fails with
                        // NullReferenceException, and building this message reads the same null's
                        // Name and throws again. The outer catch then reports
                        // NullReferenceException's message instead of this text.
                        throw new Exception("错误：System.Windows.Forms.ToolStripStatusLabel类型子控件["+
                            toolstripstatuslabel.Name+"]不属于System.Windows.Forms.StatusStrip类型父控件[{"+
                            statusstrip.Name+"]类型的项");
                    }
                    // A ToolStripStatusLabel is not a Control and has no InvokeRequired, so the
                    // thread check and the Invoke both go through the owning StatusStrip.
                    if (statusstrip.InvokeRequired)
                    {
                        GetValue3 value3 = new GetValue3(SetStatusLabelText);
                        // The re-entered call repeats the casts and the name check on the UI
                        // thread before assigning the text.
                        statusstrip.Invoke(value3, new object[] { controlParent, controlChild, value });
                    }
                    else
                    {
                        toolstripstatuslabel.Text = str;
                    }
                }
                catch (Exception error)
                {
                    // This catch copies the message, so the specific wrong-type and not-in-strip
                    // texts thrown above reach the caller unchanged. An exception from Invoke or
                    // the Text setter also keeps its own message here, unlike the single-control
                    // setters.
                    throw new Exception(error.Message);
                }
            }
            /// <summary>
            /// 设置StatusStrip中的子ToolStripStatusLabel对象ForeColor值
            /// </summary>
            /// <param name="controlParent">StatusStrip对象</param>
            /// <param name="controlChild">控件子ToolStripStatusLabel对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetStatusLabelForeColor(object controlParent,object controlChild,object value)
            {
                Color forecolor = Color.Black;
                try
                {
                    // Unboxing as in Button.SetForeColor; the Color.Black default is overwritten
                    // or the method throws.
                    forecolor = (Color)value;
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.StatusStrip statusstrip = null;
                    ToolStripStatusLabel toolstripstatuslabel = null;
                    try
                    {
                        // Same cast rules as in SetStatusLabelText: a wrong type gives the
                        // StatusStrip message, and null passes on to fail at the name lookup.
                        statusstrip = (System.Windows.Forms.StatusStrip)controlParent;
                    }
                    catch
                    {
                        throw new Exception("错误：只能委托调用[System.Windows.Forms.StatusStrip]类型的对象");
                    }
                    try
                    {
                        toolstripstatuslabel = (ToolStripStatusLabel)controlChild;
                    }
                    catch
                    {
                        throw new Exception("错误：只能委托调用[System.Windows.Forms.ToolStripStatusLabel]类型的对象");
                    }
                    //检查父控件StatusStrip中是否存在这个toolstripstatuslabel子类型的控件
                    bool bEnabled = false;
                    try
                    {
                        // Membership test by Name, as in SetStatusLabelText; a missing item makes
                        // Enabled throw into the catch below.
                        bEnabled = statusstrip.Items[toolstripstatuslabel.Name].Enabled;
                    }
                    catch
                    {
                        throw new Exception("错误：System.Windows.Forms.ToolStripStatusLabel类型子控件[" +
                            toolstripstatuslabel.Name + "]不属于System.Windows.Forms.StatusStrip类型父控件[{" +
                            statusstrip.Name + "]类型的项");
                    }
                    if (statusstrip.InvokeRequired)
                    {
                        GetValue3 d = new GetValue3(SetStatusLabelForeColor);
                        // Marshals through the strip, because the label itself cannot report which
                        // thread owns it.
                        statusstrip.Invoke(d, new object[] { controlParent, controlChild, value });
                    }
                    else
                    {
                        // Only the label's own foreground color changes; other items in the strip
                        // keep theirs.
                        toolstripstatuslabel.ForeColor = forecolor;
                    }
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
            }
            /// <summary>
            /// 设置StatusStrip中的子ToolStripStatusLabel对象Visible值
            /// </summary>
            /// <param name="controlParent">StatusStrip对象</param>
            /// <param name="controlChild">控件子ToolStripStatusLabel对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetStatusLabelVisible(object controlParent, object controlChild, object value)
            {
                bool is_visiable = false;
                try
                {
                    // Null converts to false, so passing null hides the label.
                    is_visiable = Convert.ToBoolean(value);
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.StatusStrip statusstrip = null;
                    ToolStripStatusLabel toolstripstatuslabel = null;
                    try
                    {
                        statusstrip = (System.Windows.Forms.StatusStrip)controlParent;
                    }
                    catch
                    {
                        throw new Exception("错误：只能委托调用[System.Windows.Forms.StatusStrip]类型的对象");
                    }
                    try
                    {
                        toolstripstatuslabel = (ToolStripStatusLabel)controlChild;
                    }
                    catch
                    {
                        throw new Exception("错误：只能委托调用[System.Windows.Forms.ToolStripStatusLabel]类型的对象");
                    }
                    //检查父控件StatusStrip中是否存在这个toolstripstatuslabel子类型的控件
                    bool bEnabled = false;
                    try
                    {
                        // Name-based membership check, identical in effect to the one in
                        // SetStatusLabelText.
                        bEnabled = statusstrip.Items[toolstripstatuslabel.Name].Enabled;
                    }
                    catch
                    {
                        throw new Exception("错误：System.Windows.Forms.ToolStripStatusLabel类型子控件[" +
                            toolstripstatuslabel.Name + "]不属于System.Windows.Forms.StatusStrip类型父控件[{" +
                            statusstrip.Name + "]类型的项");
                    }
                    try {
                        if (statusstrip.InvokeRequired)
                        {
                            GetValue3 d = new GetValue3(SetStatusLabelVisible);
                            statusstrip.Invoke(d, new object[] { controlParent, controlChild, value });
                        }
                        else
                        {
                            // The item's Visible is set directly on the UI thread.
                            toolstripstatuslabel.Visible = is_visiable;
                        }
                    }
                    catch (Exception error)
                    {
                        // An exception from Invoke or the setter keeps its message through this
                        // catch and the outer one.
                        throw new Exception(error.Message);
                    }
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
            }
            /// <summary>
            /// 设置StatusStrip中的子ToolStripProgressBar对象值
            /// </summary>
            /// <param name="controlParent">StatusStrip对象</param>
            /// <param name="controlChild">控件子ToolStripProgressBar对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetProgressBarValue(object controlParent, object controlChild, object value)
            {
                int value1 = 0;
                try
                {
                    // Convert.ToInt32 rounds fractional numbers to the nearest integer, with
                    // halves going to the even one: 3.5 becomes 4 and 2.5 becomes 2. Null becomes
                    // 0, "7" becomes 7, a non-numeric string throws FormatException, and a value
                    // beyond the Int32 range throws OverflowException.
                    value1 = Convert.ToInt32(value);
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.StatusStrip statusstrip = null;
                    ToolStripProgressBar toolstripprogressbar = null;
                    try
                    {
                        statusstrip = (System.Windows.Forms.StatusStrip)controlParent;
                    }
                    catch
                    {
                        throw new Exception("错误：只能委托调用[System.Windows.Forms.StatusStrip]类型的对象");
                    }
                    try
                    {
                        // The child must be a ToolStripProgressBar; a status label or another item
                        // type gets the ProgressBar wrong-type message.
                        toolstripprogressbar = (ToolStripProgressBar)controlChild;
                    }
                    catch
                    {
                        throw new Exception("错误：只能委托调用[System.Windows.Forms.ToolStripProgressBar]类型的对象");
                    }
                    //检查父控件StatusStrip中是否存在这个toolstripProgressBar子类型的控件
                    bool bEnabled = false;
                    try
                    {
                        // Looks the progress bar up in the strip's Items by Name; no match yields
                        // null, and reading Enabled then throws into the not-in-strip message.
                        bEnabled = statusstrip.Items[toolstripprogressbar.Name].Enabled;
                    }
                    catch
                    {
                        throw new Exception("错误：System.Windows.Forms.ToolStripProgressBar类型子控件[" +
                            toolstripprogressbar.Name + "]不属于System.Windows.Forms.StatusStrip类型父控件[{" +
                            statusstrip.Name + "]类型的项");
                    }
                    try
                    {
                        if (statusstrip.InvokeRequired)
                        {
                            GetValue3 d = new GetValue3(SetProgressBarValue);
                            statusstrip.Invoke(d, new object[] {controlParent,controlChild,value });
                        }
                        else
                        {
                            // Setting Value outside the bar's Minimum to Maximum range throws
                            // ArgumentOutOfRangeException, whose message reaches the caller
                            // through the catches below. For example, 150 against a Maximum of 100
                            // fails here.
                            toolstripprogressbar.Value = value1;
                        }
                    }
                    catch (Exception error)
                    {
                        throw new Exception(error.Message);
                    }
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
            }
            /// <summary>
            /// 设置StatusStrip中的子ToolStripProgressBar对象Visible值
            /// </summary>
            /// <param name="controlParent">StatusStrip对象</param>
            /// <param name="controlChild">控件子ToolStripProgressBar对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetProgressBarVisible(object controlParent, object controlChild, object value)
            {
                bool is_visiable = false;
                try
                {
                    // Same Convert.ToBoolean rules as the other Visible setters; null hides the
                    // bar.
                    is_visiable = Convert.ToBoolean(value);
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.StatusStrip statusstrip = null;
                    ToolStripProgressBar toolstripprogressbar = null;
                    try
                    {
                        statusstrip = (System.Windows.Forms.StatusStrip)controlParent;
                    }
                    catch
                    {
                        throw new Exception("错误：只能委托调用[System.Windows.Forms.StatusStrip]类型的对象");
                    }
                    try
                    {
                        toolstripprogressbar = (ToolStripProgressBar)controlChild;
                    }
                    catch
                    {
                        throw new Exception("错误：只能委托调用[System.Windows.Forms.ToolStripProgressBar]类型的对象");
                    }
                    //检查父控件StatusStrip中是否存在这个toolstripProgressBar子类型的控件
                    bool bEnabled = false;
                    try
                    {
                        // Same Name-based membership check as SetProgressBarValue.
                        bEnabled = statusstrip.Items[toolstripprogressbar.Name].Enabled;
                    }
                    catch
                    {
                        throw new Exception("错误：System.Windows.Forms.ToolStripProgressBar类型子控件[" +
                            toolstripprogressbar.Name + "]不属于System.Windows.Forms.StatusStrip类型父控件[{" +
                            statusstrip.Name + "]类型的项");
                    }
                    try
                    {
                        if (statusstrip.InvokeRequired)
                        {
                            GetValue3 d = new GetValue3(SetProgressBarVisible);
                            statusstrip.Invoke(d, new object[] {controlParent,controlChild,value });
                        }
                        else
                        {
                            // Shows or hides only this item. Its Value, Minimum and Maximum are
                            // left as they were.
                            toolstripprogressbar.Visible = is_visiable;
                        }
                    }
                    catch (Exception error)
                    {
                        throw new Exception(error.Message);
                    }
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
            }
        }


        /// <summary>
        /// 委托访问TabControl控件
        /// </summary>
        public static class TabControl
        {
            /// <summary>
            /// 设置Enable值
            /// </summary>
            /// <param name="control">TabControl对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetEnable(object control, object value)
            {
                bool is_enabled = false;
                try
                {
                    // Convert.ToBoolean as in Button.SetEnable. A value that cannot be converted
                    // fails before the TabControl is examined.
                    is_enabled = Convert.ToBoolean(value);
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.TabControl tbControl = control as System.Windows.Forms.TabControl;
                    if (tbControl.InvokeRequired)
                    {
                        GetValue2 d = new GetValue2(SetEnable);
                        tbControl.Invoke(d, new object[] {control,value });
                    }
                    else
                    {
                        // Applies to the whole TabControl, including the pages it contains.
                        tbControl.Enabled = is_enabled;
                    }
                }
                catch
                {
                    throw new Exception("错误：只能委托调用[System.Windows.Forms.TabControl]类型的对象");
                }
            }

            /// <summary>
            /// 增加TabPage
            /// </summary>
            /// <param name="control">TabControl对象</param>
            /// <param name="value">赋值属性值</param>
            public static void AddTabPage(object control, object value)
            {
                TabPage page = new TabPage();
                try
                {
                    // A reference cast: a non-TabPage throws InvalidCastException with its own
                    // message, while null passes on to the Add call below.
                    page = (TabPage)value;
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.TabControl tbControl = control as System.Windows.Forms.TabControl;
                    if (tbControl.InvokeRequired)
                    {
                        GetValue2 d = new GetValue2(AddTabPage);
                        // The UI-thread call casts value to TabPage again before adding it.
                        tbControl.Invoke(d, new object[] { control, value });
                    }
                    else
                    {
                        // The page is appended after the existing pages. Any exception from Add is
                        // reported below with the wrong-type text.
                        tbControl.TabPages.Add(page);
                    }
                }
                catch
                {
                    throw new Exception("错误：只能委托调用[System.Windows.Forms.TabControl]类型的对象");
                }
            }

            /// <summary>
            /// 删除TabPage
            /// </summary>
            /// <param name="control">TabControl对象</param>
            /// <param name="value">赋值属性值</param>
            public static void RemoveTabPage(object control, object value)
            {
                TabPage page = new TabPage();
                try
                {
                    // Same cast rules as AddTabPage: a wrong type is reported with the cast's own
                    // message.
                    page = (TabPage)value;
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.TabControl tbControl = control as System.Windows.Forms.TabControl;
                    if (tbControl.InvokeRequired)
                    {
                        GetValue2 d = new GetValue2(RemoveTabPage);
                        tbControl.Invoke(d, new object[] { control, value });
                    }
                    else
                    {
                        // Removes this exact TabPage object from the control's TabPages; pages
                        // before and after it keep their order.
                        tbControl.TabPages.Remove(page);
                    }
                }
                catch
                {
                    throw new Exception("错误：只能委托调用[System.Windows.Forms.TabControl]类型的对象");
                }
            }

        }


        /// <summary>
        /// 委托访问ListView控件
        /// </summary>
        public static class ListView
        {
            /// <summary>
            /// 设置Enable值
            /// </summary>
            /// <param name="control">ListView对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetEnable(object control, object value)
            {
                bool is_enabled = false;
                try
                {
                    // Same boolean conversion as the other SetEnable methods.
                    is_enabled = Convert.ToBoolean(value);
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.ListView lsView = control as System.Windows.Forms.ListView;
                    if (lsView.InvokeRequired)
                    {
                        GetValue2 d = new GetValue2(SetEnable);
                        lsView.Invoke(d, new object[] {control,value });
                    }
                    else
                    {
                        // Disables or enables the whole list, including selection and scrolling by
                        // the user.
                        lsView.Enabled = is_enabled;
                    }
                }
                catch
                {
                    throw new Exception("错误：只能委托调用[System.Windows.Forms.ListView]类型的对象");
                }
            }

            /// <summary>
            /// 增加ListViewItem
            /// </summary>
            /// <param name="control">ListView对象</param>
            /// <param name="value">赋值属性值</param>
            public static void AddListViewItem(object control, object value)
            {
                ListViewItem lvItem = new ListViewItem();
                try
                {
                    // The value must already be a ListViewItem; a string is not wrapped into one
                    // and fails this cast.
                    lvItem = (ListViewItem)value;
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.ListView lsView = control as System.Windows.Forms.ListView;
                    if (lsView.InvokeRequired)
                    {
                        GetValue2 d = new GetValue2(AddListViewItem);
                        lsView.Invoke(d, new object[] { control, value });
                    }
                    else
                    {
                        // Adding an item that already belongs to a ListView makes Windows Forms
                        // throw, and the catch below reports that with the wrong-type text.
                        lsView.Items.Add(lvItem);
                    }
                }
                catch
                {
                    throw new Exception("错误：只能委托调用[System.Windows.Forms.ListView]类型的对象");
                }
            }

            /// <summary>
            /// 设置ListViewItem子项Text值
            /// </summary>
            /// <param name="control">ListView对象</param>
            /// <param name="value1">子项位置，格式如"(项索引,子项索引)"</param>
            /// <param name="value2">赋值属性值</param>
            public static void SetSubItemsText(object control, object value1,object value2)
            {
                string valueStr = string.Empty;
                int value_Item = 0;
                int value_SubItem = 0;
                try
                {
                    // Parses a position written as "(item,subitem)". The first and last characters
                    // are dropped without checking what they are, and the rest is split on commas.
                    // For example, "(3,1)" becomes "3,1", giving item 3 and sub-item 1. Spaces
                    // around the numbers are accepted by Convert.ToInt32. Parts after the second
                    // comma are ignored. A string shorter than two characters, or with no comma,
                    // throws and is reported with that exception's message.
                    valueStr = value1.ToString();
                    valueStr=valueStr.Substring(1, valueStr.Length - 2);
                    string[] values=valueStr.Split(',');
                    value_Item = Convert.ToInt32(values[0]);
                    value_SubItem = Convert.ToInt32(values[1]);
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.ListView lsView = control as System.Windows.Forms.ListView;
                    if (lsView.InvokeRequired)
                    {
                        GetValue3 d = new GetValue3(SetSubItemsText);
                        // value1 is passed unparsed, so the UI-thread call parses the position
                        // string again.
                        lsView.Invoke(d, new object[] { control, value1,value2 });
                    }
                    else
                    {
                        // SubItems[0] is the item's own text, so sub-item 0 sets the first column.
                        // An out-of-range index or a null value2 throws, and the catch below
                        // reports that with the wrong-type text.
                        lsView.Items[value_Item].SubItems[value_SubItem].Text = value2.ToString();
                    }
                }
                catch
                {
                    throw new Exception("错误：只能委托调用[System.Windows.Forms.ListView]类型的对象");
                }
            }
        }


        /// <summary>
        /// 委托访问ProgressBar控件
        /// </summary>
        public static class ProgressBar
        {
            /// <summary>
            /// 设置Value值
            /// </summary>
            /// <param name="control">ProgressBar对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetValue(object control, object value)
            {
                int value2 = 0;
                try
                {
                    // Same Convert.ToInt32 rules as SetProgressBarValue: rounding to even, null as
                    // 0, and strings parsed.
                    value2 = Convert.ToInt32(value);
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.ProgressBar pgBar = control as System.Windows.Forms.ProgressBar;
                    if (pgBar.InvokeRequired)
                    {
                        GetValue2 d = new GetValue2(SetValue);
                        pgBar.Invoke(d, new object[] {control,value });
                    }
                    else
                    {
                        // Value must lie within Minimum to Maximum, or the setter throws, and that
                        // error surfaces as the wrong-type message below. When changing the range,
                        // call SetMaximum or SetMinimum before SetValue.
                        pgBar.Value = value2;
                    }
                }
                catch
                {
                    throw new Exception("错误：只能委托调用[System.Windows.Forms.ProgressBar]类型的对象");
                }
            }
            /// <summary>
            /// 设置Maximum值
            /// </summary>
            /// <param name="control">ProgressBar对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetMaximum(object control, object value)
            {
                int value2 = 0;
                try
                {
                    // Converted with Convert.ToInt32; for example, 99.5 becomes 100.
                    value2 = Convert.ToInt32(value);
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.ProgressBar pgBar = control as System.Windows.Forms.ProgressBar;
                    if (pgBar.InvokeRequired)
                    {
                        GetValue2 d = new GetValue2(SetMaximum);
                        pgBar.Invoke(d, new object[] {control,value });
                    }
                    else
                    {
                        // Windows Forms keeps Minimum no greater than Maximum and keeps Value
                        // inside the range when Maximum changes. A negative Maximum throws, and
                        // that is reported with the wrong-type text.
                        pgBar.Maximum = value2;
                    }
                }
                catch
                {
                    throw new Exception("错误：只能委托调用[System.Windows.Forms.ProgressBar]类型的对象");
                }
            }

            /// <summary>
            /// 设置Minimum值
            /// </summary>
            /// <param name="control">ProgressBar对象</param>
            /// <param name="value">赋值属性值</param>
            public static void SetMinimum(object control, object value)
            {
                int value2 = 0;
                try
                {
                    // Same integer conversion as SetValue and SetMaximum.
                    value2 = Convert.ToInt32(value);
                }
                catch (Exception error)
                {
                    throw new Exception(error.Message);
                }
                try
                {
                    System.Windows.Forms.ProgressBar pgBar = control as System.Windows.Forms.ProgressBar;
                    if (pgBar.InvokeRequired)
                    {
                        GetValue2 d = new GetValue2(SetMinimum);
                        pgBar.Invoke(d, new object[] {control,value });
                    }
                    else
                    {
                        // A negative Minimum throws and surfaces as the wrong-type message.
                        // Windows Forms adjusts Maximum and Value to stay consistent with the new
                        // Minimum.
                        pgBar.Minimum = value2;
                    }
                }
                catch
                {
                    throw new Exception("错误：只能委托调用[System.Windows.Forms.ProgressBar]类型的对象");
                }
            }
        }

    }
}
