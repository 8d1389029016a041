// Controller of the 115Offline dashboard page: settings through the plugin configuration endpoint,
// the rest through the plugin's own /115Offline routes.
const pluginId = 'a74d0b5f-0b72-4a7c-ae5f-1150ff1e0001';

export default function (view) {
    const $ = selector => view.querySelector(selector);
    const show = message => { $('.offlineMessage').textContent = message || ''; };
    const get = (path, query) => ApiClient.getJSON(ApiClient.getUrl('115Offline/' + path, query));
    const post = (path, body) => ApiClient.ajax({
        type: 'POST',
        url: ApiClient.getUrl('115Offline/' + path),
        data: JSON.stringify(body || {}),
        contentType: 'application/json',
        dataType: 'json'
    });
    const failed = error => show('请求失败：' + (error && error.message || error));
    const element = (tag, text, children) => {
        const node = document.createElement(tag);
        if (text !== undefined) node.textContent = text;
        (children || []).forEach(child => node.appendChild(child));
        return node;
    };
    let folderPath = [{ Cid: '0', Name: '根目录' }];
    let queueId = '';
    let parent = { Cid: '0', Name: '' };

    function showParent(folder) {
        parent = { Cid: folder.Cid, Name: folder.Name };
        $('.offlineParentCid').textContent = parent.Cid;
        $('.offlineParentFolderName').textContent = parent.Name || '（未命名）';
    }

    function loadSettings() {
        return ApiClient.getPluginConfiguration(pluginId).then(config => {
            $('.offlineCookie').value = '';
            $('.offlineClearCookie').checked = false;
            showParent({ Cid: config.ParentCid, Name: config.ParentFolderName });
            $('.offlineMaxLinks').value = config.MaxLinksPerWork;
            $('.offlineAutoOrganize').checked = config.AutoOrganize;
            $('.offlineEnableUserscript').checked = config.EnableUserscript;
        });
    }

    function loadStatus() {
        return get('Status').then(status => {
            $('.offlineStatus').textContent = `Cookie：${status.CookieConfigured ? '已配置' : '未配置'}；保存目录：${status.ParentFolderName || status.ParentCid}；`
                + `作品 ${status.WorkCount} 部，任务 ${status.TaskCount} 条；每部上限 ${status.MaxLinksPerWork} 条；版本 ${status.PluginVersion}`;
        });
    }

    function renderTasks(works) {
        const list = $('.offlineTasks');
        list.innerHTML = '';
        if (!works.length) list.appendChild(element('p', '暂无任务。'));
        works.forEach(work => {
            const tasks = work.Tasks.map(task => {
                const retry = element('button', '重试');
                retry.type = 'button';
                retry.disabled = !task.InfoHash;
                retry.addEventListener('click', () => post('Retry', { InfoHash: task.InfoHash })
                    .then(result => { show(result.Message); return loadTasks(); }).catch(failed));
                return element('li', `${task.Name || task.Link}：${task.Status}（${Math.round(task.Percent || 0)}%） `, [retry]);
            });
            list.appendChild(element('div', undefined, [
                element('strong', `${work.Title}${work.Year ? ' (' + work.Year + ')' : ''}`),
                element('div', `目录：${work.FolderName}；整理：${work.OrganizationStatus || '未整理'}${work.OrganizationError ? '（' + work.OrganizationError + '）' : ''}`),
                element('ul', undefined, tasks)
            ]));
        });
    }

    function loadTasks() {
        return get('Tasks').then(result => renderTasks(result.Works));
    }

    function loadQueue() {
        return get('Collection').then(queue => {
            queueId = queue.QueueId;
            $('.offlineQueue').textContent = queue.QueueId
                ? `状态：${queue.State}；完成 ${queue.Done}/${queue.Total}，失败 ${queue.Failed}，待提交 ${queue.Pending}。${queue.LastMessage}`
                : queue.Message;
        });
    }

    function loadFolders() {
        const current = folderPath[folderPath.length - 1];
        $('.offlineFolderPath').textContent = folderPath.map(folder => folder.Name).join(' / ');
        return get('Folders', { Cid: current.Cid }).then(result => {
            const list = $('.offlineFolderList');
            list.innerHTML = '';
            if (!result.Success) show(result.Message);
            result.Folders.forEach(folder => {
                const link = element('a', folder.Name);
                link.href = '#';
                link.addEventListener('click', event => {
                    event.preventDefault();
                    folderPath.push(folder);
                    loadFolders().catch(failed);
                });
                list.appendChild(element('li', undefined, [link]));
            });
        });
    }

    $('.offlineSettingsForm').addEventListener('submit', event => {
        event.preventDefault();
        ApiClient.getPluginConfiguration(pluginId).then(config => {
            // The cookie is sent only when one was typed; the server keeps the saved one otherwise.
            config.Cookie = $('.offlineCookie').value.trim();
            config.ClearCookie = $('.offlineClearCookie').checked;
            config.ParentCid = parent.Cid;
            config.ParentFolderName = parent.Name;
            config.MaxLinksPerWork = parseInt($('.offlineMaxLinks').value, 10) || 30;
            config.AutoOrganize = $('.offlineAutoOrganize').checked;
            config.EnableUserscript = $('.offlineEnableUserscript').checked;
            return ApiClient.updatePluginConfiguration(pluginId, config);
        }).then(() => { show('设置已保存。'); return Promise.all([loadSettings(), loadStatus()]); }).catch(failed);
    });

    $('.offlineBrowse').addEventListener('click', () => {
        $('.offlineFolderBrowser').hidden = false;
        loadFolders().catch(failed);
    });
    $('.offlineFolderUp').addEventListener('click', () => {
        if (folderPath.length > 1) folderPath.pop();
        loadFolders().catch(failed);
    });
    $('.offlineFolderChoose').addEventListener('click', () => {
        showParent(folderPath[folderPath.length - 1]);
        $('.offlineFolderBrowser').hidden = true;
        show('已选择目录，保存后生效。');
    });

    $('.offlineTest').addEventListener('click', () => post('TestConnection')
        .then(result => show(result.Success ? `${result.Message}（子目录 ${result.FolderCount} 个）` : result.Message)).catch(failed));
    $('.offlineRefresh').addEventListener('click', () => post('Refresh')
        .then(result => { show(result.Message); renderTasks(result.Works); }).catch(failed));
    $('.offlineOrganize').addEventListener('click', () => post('Organize')
        .then(result => show(result.Message)).catch(failed));
    view.querySelectorAll('.offlineQueueAction').forEach(button => button.addEventListener('click', () =>
        post('Collection', { Payload: JSON.stringify({ Action: button.getAttribute('data-action'), QueueId: queueId }) })
            .then(result => { show(result.Message); return loadQueue(); }).catch(failed)));
    $('.offlineUserscript').addEventListener('click', () => get('UserScript').then(result => {
        const link = element('a');
        link.href = URL.createObjectURL(new Blob([result.Script], { type: 'text/javascript' }));
        link.download = '115Offline.user.js';
        link.click();
        setTimeout(() => URL.revokeObjectURL(link.href), 1000);
    }).catch(failed));

    view.addEventListener('viewshow', () => {
        Promise.all([loadSettings(), loadStatus(), loadTasks(), loadQueue()]).catch(failed);
    });
}
