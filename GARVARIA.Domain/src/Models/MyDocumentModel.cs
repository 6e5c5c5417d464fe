/*
 * Holds one document's title, content, editable content, status and close flag for the document
 * tabs. Each setter goes through SetProperty, so PropertyChanged is raised only when a value
 * actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GARVARIA.Domain.Models;

// ★v2.3.43: 문서 편집/상태/닫기 가능 여부 + INotifyPropertyChanged 구현
//  Title 변경 알림 시 상단 문서 탭 XAML이 자동 갱신되도록 INotifyPropertyChanged 적용
public class MyDocumentModel : INotifyPropertyChanged
{
    private string _title = "";
    public string Title
    {
        get { return _title; }
        set { SetProperty(ref _title, value); }
    }

    private string _content = "";
    public string Content
    {
        get { return _content; }
        set { SetProperty(ref _content, value); }
    }

    private string _editableContent = "";
    public string EditableContent
    {
        get { return _editableContent; }
        set { SetProperty(ref _editableContent, value); }
    }

    private string _status = "New";
    public string Status
    {
        get { return _status; }
        set { SetProperty(ref _status, value); }
    }

    private bool _canClose = true;
    public bool CanClose
    {
        get { return _canClose; }
        set { SetProperty(ref _canClose, value); }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Compares with object.Equals, so strings are compared by value. Assigning the same title
    /// twice raises only one event. Returns true only when a new value was stored.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
