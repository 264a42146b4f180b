using FlashCap;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Linq;
using System.Media;
using System.Diagnostics;
using Ookii.Dialogs.Wpf;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using CSCore.SoundOut;
using CSCore.Streams;
using NPOI.XSSF.UserModel;

namespace RALNERA
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑，该类是程序的核心业务逻辑部分
    /// 功能包括：图像采集(USB摄像头，单反相机(采集卡))、
    /// 图像处理(抠图、裁剪、合成证件照)、
    /// 图像保存(保存照片、打印照片、输出excel显示照片)等
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 学籍编辑中点击保存按钮  保存学籍信息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void onSaveEdit(object sender, RoutedEventArgs e)
        {
            // Saving needs the student chosen when the edit overlay opened; closeEditOverlay sets
            // editingStudent back to null, so a second click after closing does nothing.
            if (editingStudent == null) return;


            // The path refresh has its own try, so a failure there is only logged and the save
            // still goes ahead with the values on screen.
            try
            {
                //保险起见：重新获取照片路径
                if (fo != null && crypto != null)
                {
                    // The primary and backup photo paths are looked up again before any field
                    // changes, so both are resolved from the record's current values. This runs
                    // only when fo and crypto both exist.
                    fo.getPictureAdress(editingStudent, crypto);
                    fo.getBakPictureAdress(editingStudent, crypto);
                }
            }
            catch (Exception exInit)
            {
                LogReporter.ReportHandled(
                    "onSaveEdit_Exception",
                    "获取原照片路径时发生异常，已跳过。",
                    exInit);
            }
            //保存列表中选中的学籍信息
            //获取界面上用户修改的学籍信息

            if (string.IsNullOrWhiteSpace(EditTxtClass.Text))
            {
                // The checks run in the order class, name, photo name; the first empty or
                // whitespace-only field shows an error and ends the save with the record
                // unchanged.
                MsgBox.Show("班级名不能为空！", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (string.IsNullOrWhiteSpace(EditTxtName.Text))
            {
                MsgBox.Show("姓名不能为空！", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (string.IsNullOrWhiteSpace(EditTxtPhotoName.Text))
            {
                MsgBox.Show("自定义照片名1(学籍号)不能为空！", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // [查重拦截]：修改后的学籍号不能与列表中除自己以外的其他人发生碰撞
            string newPhotoName = EditTxtPhotoName.Text.Trim();
            // The trimmed new photoName is compared with every other record, and the edited one is
            // skipped by UUID, so keeping the same value passes. The comparison is ordinal and
            // case-sensitive, so "a01" does not clash with "A01".
            if (students != null && students.Any(s => s.photoName == newPhotoName && s.UUID != editingStudent.UUID))
            {
                MsgBox.Show($"自定义照片名1(学籍号)【{newPhotoName}】已存在，请检查！\n该字段必须唯一，不能重复。", "查重警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                EditTxtPhotoName.Focus();
                return;
            }

            // Fields are copied only after every check has passed, so a rejected save leaves the
            // record as it was; each value is trimmed, so "  3班 " is stored as "3班".
            editingStudent.className = EditTxtClass.Text.Trim();
            editingStudent.studentName = EditTxtName.Text.Trim();
            editingStudent.photoName = EditTxtPhotoName.Text.Trim();
            editingStudent.photoName2 = EditTxtPhotoName2.Text.Trim();
            editingStudent.schoolID = EditTxtSchoolID.Text.Trim();
            editingStudent.classID = EditTxtClassID.Text.Trim();

            //此处写保存学生信息操作   
            new DoExcel().saveAllStudentData(students, this);
            // DoExcel writes the whole list, not only this record. The class choices are then
            // rebuilt so that a renamed class exists in the filter box before it is selected
            // below.
            PopulateClassComboBox();
            if (FindText != null)
            {
                FindText.Text = "";
            }
            // The search text and status filter are cleared and the class filter is set to the
            // student's class, so RefreshListView is sure to include the edited record even when
            // its class or name changed.
            currentSearchText = "";
            if (AllStudnetsTab != null) AllStudnetsTab.IsChecked = true;
            currentStatusFilter = "全部学生";
            if (ClassFilterBox != null)
            {
                ClassFilterBox.SelectedItem = editingStudent.className;
            }
            currentClassFilter = editingStudent.className;
            RefreshListView();
            // Items.Refresh makes every row rebind, so the new field values show on the existing
            // object's row.
            studentListView.Items.Refresh();
            studentListView.SelectedItem = editingStudent; //选中刚修改的学生，方便用户查看
            // The current student follows the selection. The tip text below is written only if the
            // two still match after the await.
            student = editingStudent;

            // 等待 WPF 界面计算元素可见区域后再滚动定位和聚焦
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // This runs at ApplicationIdle, after layout has built the row containers, so
                // ScrollIntoView can find the item; because of the await, the steps that follow
                // wait for it.
                studentListView.ScrollIntoView(editingStudent);
                studentListView.Focus();
            }), DispatcherPriority.ApplicationIdle);
            // The check comes after the await because other work can change the current student
            // while the dispatcher is idle.
            if (student == editingStudent)
                TipsContent.Text = "【班级】" + editingStudent.className + "， 【姓名】" + editingStudent.studentName + "， 【照片名称】" + editingStudent.DisplayNameMain;

            // 编辑资料后推送给手机端同步
            SyncManager syncManager = GetAuthorizedMobileSyncManager();
            // If no sync manager is returned, the push is skipped and only the local save stands.
            if (syncManager != null)
            {
                // 先计算该学生照片最新 MD5，供云端同步
                if (editingStudent.studentState && File.Exists(editingStudent.photoPath))
                {
                    // The MD5 is computed only for a student whose studentState is true and whose
                    // photo file exists, and always before the info is pushed.
                    crypto.getFileMd5Hash(editingStudent.photoPath);
                }

                // 上传该学生的最新信息
                await syncManager.PushStudentInfo(editingStudent);
            }

            // This runs after the push has completed, so the change mark and the closing of the
            // overlay come after the sync step.
            MarkCurrentDataChanged();
            // 完成编辑状态时消失弹窗
            closeEditOverlay();

        }

        /// <summary>
        /// Both overlays close and editingStudent is cleared; nothing is written to the record or
        /// to DoExcel.
        /// </summary>
        private void onCancelEdit(object sender, RoutedEventArgs e)
        {
            // 取消编辑时消失弹窗
            closeEditOverlay();
        }

        /// <summary>
        /// 鼠标点击列表的新增按钮事件
        /// </summary>
        private void onAddStudentClick(object sender, RoutedEventArgs e)
        {
            // The row button's DataContext is that row's Student. Its class is put into the add
            // form, so a new student starts in the same class.
            var button = sender as Button;
            if (button == null) return;

            var student = button.DataContext as Student;
            if (student == null) return;

            //把当前行的班级信息用于新增学生
            editingStudent = student;
            AddTxtClass.Text = editingStudent.className;
            StudentAddOverlay.Visibility = Visibility.Visible;
            // A blur radius of 15 dims the main window behind the overlay; closeEditOverlay sets
            // it back to 0.
            MainBlurEffect.Radius = 15;
        }

        /// <summary>
        /// Puts the search, class and status filters back to their "all" values and refreshes the
        /// list. The first class entry is selected only if the box has any items.
        /// </summary>
        private void ResetListFilters()
        {
            if (FindText != null)
            {
                FindText.Text = "";
            }

            currentSearchText = "";
            if (ClassFilterBox != null && ClassFilterBox.Items.Count > 0)
            {
                ClassFilterBox.SelectedIndex = 0;
            }
            currentClassFilter = "全部班级";
            currentStatusFilter = "全部学生";
            RefreshListView();
        }

        /// <summary>
        /// 新增学生中点击保存按钮  保存学籍信息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void onSaveAdd(object sender, RoutedEventArgs e)
        {
            // The checks use the same order and messages as an edit; the first empty field ends
            // the handler before anything is created.
            if (string.IsNullOrWhiteSpace(AddTxtClass.Text))
            {
                MsgBox.Show("班级名不能为空！", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (string.IsNullOrWhiteSpace(AddTxtName.Text))
            {
                MsgBox.Show("姓名不能为空！", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (string.IsNullOrWhiteSpace(AddTxtPhotoName.Text))
            {
                MsgBox.Show("自定义照片名1(学籍号)不能为空！", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // [查重拦截]：添加前检查学籍号是否已存在
            string newPhotoName = AddTxtPhotoName.Text.Trim();

            // Every existing record is compared, because no entry belongs to the new student yet.
            if (students.Any(s => s.photoName == newPhotoName))
            {
                MsgBox.Show($"自定义照片名1(学籍号)【{newPhotoName}】已存在！\n请检查是否录入重复，或修改名称区分。", "查重警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                AddTxtPhotoName.Focus();
                return;
            }

            // The tag is the count before insertion, so with 40 students the new one gets "40",
            // which is its zero-based index once it is appended at the end.
            try
            {

                // 新增的学生在名单中的位置Tag
                string stuTag = students.Count.ToString();

                // 创建新学生对象
                Student newStudent = new Student(
                    null,
                    stuTag,
                    AddTxtClass.Text.Trim(),
                    AddTxtName.Text.Trim(),
                    AddTxtPhotoName.Text.Trim(),
                    AddTxtPhotoName2.Text.Trim(),
                    AddTxtSchoolID.Text.Trim(),
                    AddTxtClassID.Text.Trim(),
                    false
                );

                //保险起见：重新获取照片路径
                newStudent.photoPath = fo.getPictureAdress(newStudent, crypto);

                // 添加到主学生列表并保存
                students.Insert(students.Count, newStudent);
                // Inserting at index Count appends, which keeps the tag equal to the position; the
                // whole list, new record included, is then saved.
                new DoExcel().saveAllStudentData(students, this);
                // 刷新班级候选项
                PopulateClassComboBox();
                if (FindText != null)
                {
                    FindText.Text = "";
                }
                currentSearchText = "";
                // The status tab is also switched to all students. The record is created with
                // false as the last constructor argument, and a status filter could otherwise hide
                // it.
                if (AllStudnetsTab != null) AllStudnetsTab.IsChecked = true;
                currentStatusFilter = "全部学生";
                if (ClassFilterBox != null)
                {
                    ClassFilterBox.SelectedItem = newStudent.className;
                }
                currentClassFilter = newStudent.className;
                RefreshListView();
                studentListView.Items.Refresh();
                studentListView.SelectedItem = newStudent;
                student = newStudent;
                RefreshListView();
                // 等待 WPF 列表重新构建完元素树再进行滚动定位和聚焦
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // This is deferred to ApplicationIdle so the rebuilt list has generated the
                    // new row before scrolling and focusing.
                    studentListView.ScrollIntoView(newStudent);
                    studentListView.Focus();
                }), DispatcherPriority.ApplicationIdle);

                // 更新提示信息
                TipsContent.Text = $"【班级】{newStudent.className}， 【姓名】{newStudent.studentName}， 【照片名称】{newStudent.DisplayNameMain} (新增)";

                // 完成新增状态时消失弹窗
                closeEditOverlay();

                // 添加成功后清空输入框，避免下次打开时残留上次输入的内容
                AddTxtClass.Text = "";
                // These boxes and the class box are cleared only on success; if adding fails, the
                // typed values stay for correction.
                AddTxtName.Text = "";
                AddTxtPhotoName.Text = "";
                AddTxtPhotoName2.Text = "";
                AddTxtSchoolID.Text = "";
                AddTxtClassID.Text = "";

                // 本地新增学生后推送给手机端同步
                SyncManager syncManager = GetAuthorizedMobileSyncManager();
                // The push happens after the overlay has closed and the boxes are cleared, so the
                // form is already gone while the network call runs.
                if (syncManager != null)
                {
                    await syncManager.PushStudentInfo(newStudent);
                }
                MarkCurrentDataChanged();
            }
            catch (Exception ex)
            {
                // Any exception from the path lookup, saving, UI update or push ends here with a
                // message; steps already done, such as the insert, are not undone.
                MsgBox.Show("添加失败！" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// 这里用于学籍编辑下关闭编辑窗口时，弹窗消失
        /// </summary>
        private void closeEditOverlay()
        {
            // Both overlays are hidden whichever one was open, so one method serves edit, add and
            // cancel.
            StudentEditOverlay.Visibility = Visibility.Collapsed;
            StudentAddOverlay.Visibility = Visibility.Collapsed;
            MainBlurEffect.Radius = 0;
            editingStudent = null;
        }

        /// <summary>
        /// 点击搜索框后的X  取消搜索关键词  恢复原班级列表
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onCancleSearch(object sender, MouseButtonEventArgs e)
        {
            // Clearing the text raises onSizeChanged, but that handler searches only for non-empty
            // text. Here the result field is reset and, when a list is loaded, the full source is
            // restored through updateSourceList.
            FindText.Text = "";
            studentsSearchResult = null;
            if (students != null)
            {
                updateSourceList();
            }
        }

        /// <summary>
        /// 搜索框中文本发生变化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onSizeChanged(object sender, TextChangedEventArgs e)
        {
            // Empty text does nothing in this handler; restoring the full list is done by
            // onCancleSearch.
            if (FindText.Text.Length > 0)
            {
                findStudents(students, FindText.Text);
            }

        }


        /// <summary>
        /// 执行搜索算法   该搜索精确度较高
        /// </summary>
        /// <param name="students">所有班级名单  用于搜索匹配</param>
        /// <param name="searchText">搜索关键词</param>
        private ObservableCollection<Student> findStudents(ObservableCollection<Student> students, string searchText)
        {
            // A new collection is built on every call, stored in studentsSearchResult and
            // returned. A student matches when the text is a substring of the class, name or
            // either photo name; for example, "3" matches class "3班" and photoName "20230001".
            // IndexOf here is case-sensitive, and a null field would throw.
            studentsSearchResult = new ObservableCollection<Student>();
            if (students != null)
            {
                for (int i = 0; i < students.Count; i++)
                {
                    if (students[i].className.IndexOf(searchText) != -1 ||
                        students[i].studentName.IndexOf(searchText) != -1 ||
                        students[i].photoName.IndexOf(searchText) != -1 ||
                        students[i].photoName2.IndexOf(searchText) != -1)
                    {
                        studentsSearchResult.Add(students[i]);
                    }
                }
            }

            return studentsSearchResult;
        }

        /// <summary>
        /// 鼠标经过时启用画质选项按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onJustyImageSource(object sender, MouseEventArgs e)
        {
            // Entering the source area enables both quality buttons; nothing in this handler
            // disables them again.
            BestImageQuality.IsEnabled = true;
            CommonImageQuality.IsEnabled = true;
        }

        /// <summary>
        /// 右侧选择证件照版式下一张
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onNextIDPhoto(object sender, RoutedEventArgs e)
        {
            // The index cycles from 1 to 7: next from 7 wraps to 1, and previous from 1 wraps to
            // 7, matching the seven layout images and description cases.
            previewPhotoIndex++;
            if (previewPhotoIndex > 7) previewPhotoIndex = 1;
            UpdatePreviewImage();
        }

        /// <summary>
        /// 右侧选择证件照版式上一张
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onPrevIDPhoto(object sender, RoutedEventArgs e)
        {
            previewPhotoIndex--;
            if (previewPhotoIndex < 1) previewPhotoIndex = 7;
            UpdatePreviewImage();
        }

        /// <summary>
        /// 更新图像预览
        /// </summary>
        private void UpdatePreviewImage()
        {
            // The resource name is "00" plus the index, so index 3 loads SysImage/003.jpg; the
            // name has this form only for single-digit indices, which the 1 to 7 cycle keeps.
            try
            {
                // 构建 pack URI，用于加载程序内置资源
                string uriString = $"pack://application:,,,/SysImage/00{previewPhotoIndex}.jpg";
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(uriString);
                bitmap.CacheOption = BitmapCacheOption.OnLoad; // 立即加载，解除文件锁定
                bitmap.EndInit();

                if (ImageIDPhotoReview != null)
                {
                    ImageIDPhotoReview.Source = bitmap;
                }

                // 更新提示文字信息
                photoStyleInfo(previewPhotoIndex);
            }
            catch (Exception ex)
            {
                // A failed load is only written to the console; because the text update comes
                // after the load, the previous image and description both stay.
                Console.WriteLine("加载预览图出错: " + ex.Message);
            }
        }

        /// <summary>
        /// 更新右侧照片版式信息提示
        /// </summary>
        /// <param name="index"></param>
        private void photoStyleInfo(int index)
        {
            // Cases 1 to 7 match the preview images; any other index falls back to the text for
            // layout one.
            switch (index)
            {
                case 1:
                    PhotoStyleInfo.Text = "版式一： 8张/版， 可自定义尺寸，可背胶，未裁切";
                    break;
                case 2:
                    PhotoStyleInfo.Text = "版式二： 8张/版，每张照片底部可包含文字信息， 可自定义尺寸，可背胶，未裁切";
                    break;
                case 3:
                    PhotoStyleInfo.Text = "版式三： 6张/版， 1寸/小1寸（4张）、2寸/小2寸（2张），可自定义尺寸，可背胶，未裁切";
                    break;
                case 4:
                    PhotoStyleInfo.Text = "版式四： 12张/版， 1寸/小1寸(8张）、2寸/小2寸（4张），可自定义尺寸，可背胶，未裁切";
                    break;
                case 5:
                    PhotoStyleInfo.Text = "版式五： 8张/版， 1寸，带背胶，已裁切";
                    break;
                case 6:
                    PhotoStyleInfo.Text = "版式六： 6张/版， 1寸（4张）、2寸（2张），带背胶，已裁切";
                    break;
                case 7:
                    PhotoStyleInfo.Text = "版式七： 4张/版， 2寸，带背胶，已裁切";
                    break;
                default:
                    PhotoStyleInfo.Text = "版式一： 8张/版， 可自定义尺寸，可背胶，未裁切";
                    break;
            }


        }

        /// <summary>
        /// 鼠标经过事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // While a drag is under way the cursor is left unchanged, so it keeps its shape when
            // the pointer crosses into another zone.
            if (ThumbPhotoBoard.IsDragging)
            {
                return;
            }

            // The position is taken relative to the sender, and the mode found from it only picks
            // the cursor; the resizing itself is ended through videoShow in onDragCompleted.
            Point point = e.GetPosition((IInputElement)sender);
            double actualWidth = ThumbPhotoBoard.ActualWidth;
            double actualHeight = ThumbPhotoBoard.ActualHeight;
            ThumbPhotoBoard.Cursor = GetCursorForCaptureBoxDragMode(GetCaptureBoxDragMode(point, actualWidth, actualHeight));

        }

        /// <summary>
        /// 完成拖拽
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Nothing is stored if the board or videoShow is missing, or if the board has not been
            // laid out with a positive size.
            if (ThumbPhotoBoard == null)
            {
                return;
            }
            if (videoShow == null)
            {
                return;
            }
            //拖拽完毕后取Board当前高度和宽度
            if (ThumbPhotoBoard.ActualWidth <= 0 || ThumbPhotoBoard.ActualHeight <= 0)
            {
                return;
            }
            // The board's Width and Height are handed to videoShow before EndThumbPhotoBoardDrag,
            // so the drag ends with the new size already stored.
            videoShow.thumbWidth = ThumbPhotoBoard.Width;
            videoShow.thumbHeight = ThumbPhotoBoard.Height;
            // 结束拖拽
            videoShow.EndThumbPhotoBoardDrag();



        }

        private VideoShow.CaptureBoxDragMode GetCaptureBoxDragMode(Point point, double width, double height)
        {
            // Each border has an inner band CaptureBoxEdgeHitSize wide. With a size of 10 on a
            // 300×400 box, the point (5,395) is both left and bottom, giving BottomLeft, and
            // (150,200) gives Move. Corners are tested first, so they take priority over single
            // edges.
            double edgeHitSize = CaptureBoxEdgeHitSize;
            bool left = point.X <= edgeHitSize;
            bool right = point.X >= width - edgeHitSize;
            bool top = point.Y <= edgeHitSize;
            bool bottom = point.Y >= height - edgeHitSize;

            if (left && top) return VideoShow.CaptureBoxDragMode.TopLeft;
            if (right && top) return VideoShow.CaptureBoxDragMode.TopRight;
            if (right && bottom) return VideoShow.CaptureBoxDragMode.BottomRight;
            if (left && bottom) return VideoShow.CaptureBoxDragMode.BottomLeft;
            if (top) return VideoShow.CaptureBoxDragMode.Top;
            if (bottom) return VideoShow.CaptureBoxDragMode.Bottom;
            if (left) return VideoShow.CaptureBoxDragMode.Left;
            if (right) return VideoShow.CaptureBoxDragMode.Right;
            return VideoShow.CaptureBoxDragMode.Move;
        }

        private Cursor GetCursorForCaptureBoxDragMode(VideoShow.CaptureBoxDragMode dragMode)
        {
            // Opposite corners share a diagonal cursor: TopLeft and BottomRight resize along
            // NW–SE, TopRight and BottomLeft along NE–SW. Move and any other mode get SizeAll.
            switch (dragMode)
            {
                case VideoShow.CaptureBoxDragMode.TopLeft:
                case VideoShow.CaptureBoxDragMode.BottomRight:
                    return System.Windows.Input.Cursors.SizeNWSE;
                case VideoShow.CaptureBoxDragMode.TopRight:
                case VideoShow.CaptureBoxDragMode.BottomLeft:
                    return System.Windows.Input.Cursors.SizeNESW;
                case VideoShow.CaptureBoxDragMode.Left:
                case VideoShow.CaptureBoxDragMode.Right:
                    return System.Windows.Input.Cursors.SizeWE;
                case VideoShow.CaptureBoxDragMode.Top:
                case VideoShow.CaptureBoxDragMode.Bottom:
                    return System.Windows.Input.Cursors.SizeNS;
                default:
                    return System.Windows.Input.Cursors.SizeAll;
            }
        }

        /// <summary>
        /// 打开证件照所在文件夹
        /// </summary>
        /// <param name="savePhotosFolder"></param>
        public void openOutputImgDir(string savePhotosFolder)
        {
            //判断文件夹是否存在
            if (Directory.Exists(savePhotosFolder))
            {
                // Process.Start with a folder path opens it through the shell; a folder that does
                // not exist is skipped without a message.
                Process.Start(savePhotosFolder);
            }
        }

        /// <summary>
        /// 点击手动裁图按钮触发事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onManSharpIconClick(object sender, RoutedEventArgs e)
        {
            // Manual crop and the reference lines are shown one at a time: showing one hides the
            // other. The lines live in the board's template, so FindName needs that template to be
            // applied.
            manSharp.Visibility = Visibility.Visible;
            var refLineGird = (Grid)ThumbPhotoBoard.Template.FindName("RefLineGird", ThumbPhotoBoard);
            refLineGird.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// 点击显示参考线按钮触发事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onReferenceLineIconClick(object sender, RoutedEventArgs e)
        {
            manSharp.Visibility = Visibility.Hidden;
            var refLineGird = (Grid)ThumbPhotoBoard.Template.FindName("RefLineGird", ThumbPhotoBoard);
            refLineGird.Visibility = Visibility.Visible;
        }


        /// <summary>
        /// 点击手机照快速新增按钮触发事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void onMobileIconClick(object sender, RoutedEventArgs e)
        {
            // Senders that are not a CheckBox are ignored.
            if (!(sender is CheckBox checkBox))
            {
                return;
            }

            // By the time Click is raised, IsChecked already holds the new state, so true means
            // the user just turned collection on.
            if (checkBox.IsChecked == true)
            {
                if (!await PrepareMobileCollectionAsync())
                {
                    // If preparation refuses, the box is unchecked again and the phone panel
                    // hidden, so the UI does not show collection as active.
                    checkBox.IsChecked = false;
                    CameraPhone.Visibility = Visibility.Hidden;
                    return;
                }

                ShowPhoneQrCode(projectID);
                CameraPhone.Visibility = Visibility.Visible;
                Set404MobileCollectionState(true);
            }
            else
            {
                // The pause flag stops ShowPhoneQrCode from restarting sync by itself; only
                // PrepareMobileCollectionAsync clears it.
                _mobileCollectionPausedByUser = true;
                CameraPhone.Visibility = Visibility.Hidden;
                Set404MobileCollectionState(false);
                StopMobileCollectionSync();
            }
        }

        /// <summary>
        /// Every branch returns an already completed task. Checks run in order: an empty or missing
        /// list gives a message, guide mode uses the demo state without sync, and refused network
        /// consent returns false. Otherwise sync is started without waiting for it.
        /// </summary>
        private Task<bool> PrepareMobileCollectionAsync()
        {
            if (students == null || students.Count == 0)
            {
                MsgBox.Show("请先导入学生名单，再启用手机采集。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return Task.FromResult(false);
            }

            if (GuideRuntime.IsGuideMode)
            {
                _mobileCollectionPausedByUser = false;
                SetGuideAutomationState($"Ready:MobileCollectionDemo;Scenario={GuideRuntime.ScenarioId}");
                return Task.FromResult(true);
            }

            if (!EnsureMobileNetworkConsent())
            {
                return Task.FromResult(false);
            }

            _mobileCollectionPausedByUser = false;
            // The task is not awaited; its exceptions are caught and logged inside
            // StartMobileCollectionSyncAsync.
            _ = StartMobileCollectionSyncAsync();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Restarts the sync service, sends a snapshot of the list, then sends the photo size
        /// settings. showFailureMessage is false when ShowPhoneQrCode restarts sync in the
        /// background, so those failures are only logged.
        /// </summary>
        private async Task StartMobileCollectionSyncAsync(bool showFailureMessage = true)
        {
            if (GuideRuntime.IsGuideMode)
            {
                SetGuideAutomationState("Ready:MobileCollectionDemo;NoSync=true");
                return;
            }

            try
            {
                if (!CanUseMobileCollectionForProject(projectID))
                {
                    StopMobileCollectionSync();
                    return;
                }

                RestartSyncService(true);
                // The manager and project ID are copied right after the restart, so later checks
                // compare against what this run started with even if the fields change during the
                // awaits.
                SyncManager syncManager = _syncManager;
                string syncProjectId = projectID;
                if (syncManager == null) return;

                var studentsSnapshot = CreateStudentSnapshot();
                if (studentsSnapshot.Count > 0)
                {
                    await syncManager.SyncAllSmartAsync(studentsSnapshot);
                }

                // The project or manager may have changed during the await; if so, this run stops
                // sync instead of sending settings for the old project.
                if (!IsCurrentSyncContext(syncManager, syncProjectId))
                {
                    StopMobileCollectionSync();
                    return;
                }

                // Defaults of 307×378 with unit 0 are used when a config value is missing or
                // cannot be parsed. Parsing stops at the first failure, so if the width parses and
                // the height fails, the config width is sent with height 378 and unit 0.
                double targetWidth = 307.0;
                double targetHeight = 378.0;
                int sizeUnit = 0;
                try
                {
                    targetWidth = double.Parse(fo.getDataFromConfig("photoWidth"));
                    targetHeight = double.Parse(fo.getDataFromConfig("photoHeight"));
                    sizeUnit = int.Parse(fo.getDataFromConfig("SizeUnit"));
                }
                catch { }

                try
                {
                    // A failure to send the settings is only logged; the list sync above has
                    // already completed.
                    await syncManager.UpdateProjectPhotoSetting(syncProjectId, targetWidth, targetHeight, sizeUnit);
                }
                catch (Exception exConfigSync)
                {
                    LogReporter.ReportHandled(
                        "MobileCollection_ConfigSync_Exception",
                        "手机采集同步照片规格时发生异常。",
                        exConfigSync);
                }
            }
            catch (Exception ex)
            {
                LogReporter.ReportHandled(
                    "MobileCollection_StartSync_Exception",
                    "手机采集启动同步时发生异常。",
                    ex);

                if (showFailureMessage)
                {
                    // The message box is queued on the dispatcher, so it appears after the work
                    // currently running.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MsgBox.Show("手机采集已打开，但名单同步失败。请检查网络后重新启用手机采集。", "手机采集同步失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }));
                }
            }
        }

        /// <summary>
        /// The field is read once, that manager is stopped and the field cleared; a second call
        /// finds null and returns.
        /// </summary>
        private void StopMobileCollectionSync()
        {
            SyncManager syncManager = _syncManager;
            if (syncManager == null)
            {
                return;
            }

            syncManager.Stop();
            _syncManager = null;
        }

        /// <summary>
        /// Returns true only when a manager exists and its context still matches the given project.
        /// </summary>
        private bool HasCurrentProjectSyncManager(string currentProjectId)
        {
            SyncManager syncManager = _syncManager;
            return syncManager != null && IsCurrentSyncContext(syncManager, currentProjectId);
        }

        /// <summary>
        /// Stops sync only when the running manager belongs to a different context; a matching
        /// manager keeps running.
        /// </summary>
        private void StopOutdatedMobileCollectionSync(string currentProjectId)
        {
            SyncManager syncManager = _syncManager;
            if (syncManager != null && !IsCurrentSyncContext(syncManager, currentProjectId))
            {
                StopMobileCollectionSync();
            }
        }

        /// <summary>
        /// Guide mode always allows the QR; otherwise the project check decides.
        /// </summary>
        private bool CanShowMobileCollectionQrForCurrentProject()
        {
            if (GuideRuntime.IsGuideMode)
            {
                return true;
            }

            return CanUseMobileCollectionForProject(projectID);
        }

        /// <summary>
        /// Drives the no-camera panel. The QR is shown only when requested and allowed for the
        /// project; guide mode skips the project check. Otherwise the prompt is shown with wording
        /// that depends on authorization. With the QR requested and allowed, the title and state
        /// text ask the user to scan; when it is not allowed and authorization is off, the button
        /// reads "去开启授权".
        /// </summary>
        private void Set404MobileCollectionState(bool showQr)
        {
            bool authorized = IsMobileNetworkAuthorizationEnabled();
            bool showQrNow = GuideRuntime.IsGuideMode
                ? showQr
                : showQr && CanUseMobileCollectionForProject(projectID);

            if (PhoneQrCode404Panel != null)
            {
                PhoneQrCode404Panel.Visibility = showQrNow ? Visibility.Visible : Visibility.Hidden;
            }

            if (PhoneQrPrompt404 != null)
            {
                PhoneQrPrompt404.Visibility = showQrNow ? Visibility.Hidden : Visibility.Visible;
            }

            if (PhoneQrTitle404 != null)
            {
                PhoneQrTitle404.Text = showQrNow ? "微信扫码手机采集" : "可改用手机采集";
            }

            if (PhoneQrPromptText404 != null)
            {
                PhoneQrPromptText404.Text = authorized ? "摄像头不可用时，可以改用手机采集" : "手机采集需要先开启联网授权";
            }

            if (EnableMobileCollection404Button != null)
            {
                EnableMobileCollection404Button.Content = authorized ? "启用手机采集" : "去开启授权";
                EnableMobileCollection404Button.Width = authorized ? 150 : 150;
            }

            if (PhoneQrFeatureText404 != null)
            {
                PhoneQrFeatureText404.Text = authorized
                    ? "手机拍摄 • 自动同步 • 多机协同"
                    : "开启后可微信扫码拍照、自动同步到电脑";
            }

            if (PhoneQrStateText404 != null)
            {
                PhoneQrStateText404.Text = showQrNow
                    ? "请使用微信扫码采集照片"
                    : authorized
                        ? "本地信号源不可用，请使用手机扫码采集"
                        : "未开启授权前，不会同步学生名单或照片";
            }
        }

        /// <summary>
        /// Uses the same preparation as the toolbar. On success the QR is shown, and the toolbar
        /// box is checked so both controls agree.
        /// </summary>
        private async void onEnableMobileCollectionFrom404(object sender, RoutedEventArgs e)
        {
            if (!await PrepareMobileCollectionAsync())
            {
                Set404MobileCollectionState(false);
                return;
            }

            ShowPhoneQrCode(projectID);
            Set404MobileCollectionState(true);
            // Setting IsChecked from code does not raise Click, so onMobileIconClick does not run
            // a second time.
            BtnMobile.IsChecked = true;
        }

        /// <summary>
        /// Steps in order: stop sync that belongs to another context, refuse if the project is not
        /// allowed, start background sync unless the user paused it or a manager already runs for
        /// this project, then draw the QR into both images. Any exception is swallowed and the
        /// previous images stay.
        /// </summary>
        private void ShowPhoneQrCode(string currentProjectId)
        {
            try
            {
                if (GuideRuntime.IsGuideMode)
                {
                    ShowGuideMobileCollectionPreview(currentProjectId);
                    return;
                }

                StopOutdatedMobileCollectionSync(currentProjectId);
                if (!CanUseMobileCollectionForProject(currentProjectId))
                {
                    Set404MobileCollectionState(false);
                    return;
                }

                if (!_mobileCollectionPausedByUser
                    && !HasCurrentProjectSyncManager(currentProjectId)
                    && students != null && students.Count > 0)
                {
                    _ = StartMobileCollectionSyncAsync(false);
                }

                // The bitmap is disposed after being converted for both controls; if videoShow is
                // null, no image is set but the panel state is still updated.
                using (var qrBitmap = GenerateLinkQRCode(currentProjectId))
                {
                    if (videoShow != null)
                    {
                        PhoneQrCode.Source = videoShow.BitmapToImageSource(qrBitmap);
                        PhoneQrCode404.Source = videoShow.BitmapToImageSource(qrBitmap);
                    }
                }

                Set404MobileCollectionState(true);
            }
            catch { }
        }

        /// <summary>
        /// The QR encodes the mobile page address with the project ID as a query value, using error
        /// correction level M, 5 pixels per module and quiet zones. The caller owns the returned
        /// bitmap and must dispose it.
        /// </summary>
        private System.Drawing.Bitmap GenerateLinkQRCode(string projectId)
        {
            string url = $"{System.Configuration.ConfigurationManager.AppSettings["MobilePageUrl"] ?? "https://mobile.example/vx/app/"}?p={projectId}";
            using (QRCoder.QRCodeGenerator qrGenerator = new QRCoder.QRCodeGenerator())
            using (QRCoder.QRCode qrCode = new QRCoder.QRCode(qrGenerator.CreateQrCode(url, QRCoder.QRCodeGenerator.ECCLevel.M)))
            {
                return qrCode.GetGraphic(5, System.Drawing.Color.Black, System.Drawing.Color.White, drawQuietZones: true);
            }
        }

        /// <summary>
        /// 通过菜单栏启动手机拍照按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void onMobileIconMenuClick(object sender, RoutedEventArgs e)
        {
            // Follows the same flow as the toolbar checkbox; at the end BtnMobile mirrors the
            // item, including when preparation failed and both were unchecked.
            if (sender is MenuItem item)
            {
                if (item.IsChecked)
                {
                    if (!await PrepareMobileCollectionAsync())
                    {
                        item.IsChecked = false;
                        BtnMobile.IsChecked = false;
                        CameraPhone.Visibility = Visibility.Hidden;
                        return;
                    }

                    ShowPhoneQrCode(projectID);
                    CameraPhone.Visibility = Visibility.Visible;
                    Set404MobileCollectionState(true);
                }
                else
                {
                    _mobileCollectionPausedByUser = true;
                    CameraPhone.Visibility = Visibility.Hidden;
                    Set404MobileCollectionState(false);
                    StopMobileCollectionSync();
                }
                // 同步 ToolBar 状态 
                BtnMobile.IsChecked = item.IsChecked;
            }
        }

        /// <summary>
        /// 拍照规范点击事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onPhotoInstructionsIconClick(object sender, RoutedEventArgs e)
        {
            PhotoInstructions.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 隐藏拍照规范窗口
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onPhotoInstructionsHidden(object sender, RoutedEventArgs e)
        {
            PhotoInstructions.Visibility = Visibility.Hidden;
        }


        /// <summary>
        /// The timer is created once; later calls only restart it if it is stopped. 33 ms gives
        /// about 30 ticks a second. StopVideoUiTimer clears the field, so a resume after a stop
        /// builds a new timer.
        /// </summary>
        public void updateUIProcess()
        {
            if (_videoUiTimer != null)
            {
                if (!_videoUiTimer.IsEnabled)
                {
                    _videoUiTimer.Start();
                }
                return;
            }

            _videoUiTimer = new DispatcherTimer(DispatcherPriority.Render);
            _videoUiTimer.Interval = TimeSpan.FromMilliseconds(33);
            _videoUiTimer.Tick += (s, e) => UpdateVideoUi();
            _videoUiTimer.Start();
        }

        /// <summary>
        /// Stops the refresh and clears both layers, so no stale frame shows while the auxiliary
        /// view is open.
        /// </summary>
        public void SuspendCaptureForAuxiliaryView()
        {
            StopVideoUiTimer();
            ImageVideoBottomLayer.Source = null;
            ImageVideoTopLayer.Source = null;
        }

        /// <summary>
        /// Guide mode shows a fixed preview instead; without videoShow there is nothing to refresh
        /// from.
        /// </summary>
        public void ResumeCaptureAfterAuxiliaryView()
        {
            if (GuideRuntime.IsGuideMode)
            {
                ShowGuideCapturePreview();
                return;
            }

            if (videoShow == null)
            {
                return;
            }

            updateUIProcess();
        }

        /// <summary>
        /// On each tick the bitmap is refreshed from videoShow. The quality badge changes only when
        /// its text differs, so brushes are not recreated every frame, and each layer's source is
        /// assigned only when it differs. Visibility is decided last: initializing shows the
        /// preview, the no-camera state shows the QR panel unless ignored, and anything else shows
        /// the preview.
        /// </summary>
        private void UpdateVideoUi()
        {
            if (videoShow == null)
            {
                return;
            }

            videoShow.RefreshPreviewBitmapSource();
            if (videoShow.imageVideoSource != null)
            {
                if (videoShow.isBestImageQuality)
                {
                    if (ImageQualityInfo.Text != "高像素适配")
                    {
                        ImageQualityInfo.Text = "高像素适配";
                        ImageQualityDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 174, 96)); // 绿色表示高质量
                        QualityStatusPanel.ToolTip = "✅ 当前已开启垂直高分辨率采集，姿势非常完美！";
                    }
                }
                else if (ImageQualityInfo.Text != "常规采集")
                {
                    ImageQualityInfo.Text = "常规采集";
                    ImageQualityDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(204, 39, 33)); // 警告提示红色
                    QualityStatusPanel.ToolTip = "💡 竖置物理摄像头采集，可大幅度提升相片极致画质";
                }
                if (ImageVideoBottomLayer.Source != videoShow.imageVideoSource)
                {
                    ImageVideoBottomLayer.Source = videoShow.imageVideoSource;
                }
                if (ImageVideoTopLayer.Source != videoShow.imageVideoSource)
                {
                    ImageVideoTopLayer.Source = videoShow.imageVideoSource;
                }
            }

            // During initialization the preview stays visible and the no-camera panel stays
            // hidden, so a slow camera start does not flash the error.
            if (videoShow.IsCameraInitializing)
            {
                Error_404.Visibility = Visibility.Hidden;
                ThumbPhotoBoard.Visibility = Visibility.Visible;
                // The side tools come back only when PreviewContener is not visible, so they do
                // not cover the sheet preview.
                if (PreviewContener.Visibility != Visibility.Visible)
                {
                    SideBarTools.Visibility = Visibility.Visible;
                }
                return;
            }

            if (videoShow.is404Show && !ignore404)
            {
                // This runs on every tick while the panel is up, so the QR and panel state follow
                // changes to the project and authorization.
                ShowPhoneQrCode(projectID);
                try
                {
                    if (Text404Reason != null)
                    {
                        // 无摄像头时过滤掉冗长的后续文字，只保留简洁提示
                        string rawReason = string.IsNullOrWhiteSpace(videoShow.LastCameraError)
                            ? "未发现usb摄像头 / 单反相机"
                            : videoShow.LastCameraError;

                        // 只取第一行文字显示
                        string mainReason = rawReason;
                        // Only the first line is shown: "Camera busy\r\nDetails" becomes "Camera
                        // busy". A line break at index 0 keeps the whole string, because the check
                        // needs a positive index.
                        int newlineIndex = rawReason.IndexOfAny(new char[] { '\r', '\n' });
                        if (newlineIndex > 0)
                        {
                            mainReason = rawReason.Substring(0, newlineIndex);
                        }

                        Text404Reason.Text = mainReason;
                        Text404Reason.ToolTip = rawReason; // 详细信息悬停可见
                    }
                }
                catch { }
                Error_404.Visibility = Visibility.Visible;
                ThumbPhotoBoard.Visibility = Visibility.Hidden;
                SideBarTools.Visibility = Visibility.Hidden;
                return;
            }

            Error_404.Visibility = Visibility.Hidden;
            ThumbPhotoBoard.Visibility = Visibility.Visible;
            if (PreviewContener.Visibility != Visibility.Visible)
            {
                SideBarTools.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Clearing the field makes updateUIProcess create a fresh timer next time.
        /// </summary>
        private void StopVideoUiTimer()
        {
            if (_videoUiTimer != null)
            {
                _videoUiTimer.Stop();
                _videoUiTimer = null;
            }
        }

    }
}
