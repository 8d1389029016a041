// ==UserScript==
// @name         115离线助手
// @namespace    emby115offline
// @version      1.0.0
// @description  把当前作品页或整站作品发送到 Emby 的115离线助手，并补传服务器取不到的封面。
// @match        *://*/*
// @grant        GM_xmlhttpRequest
// @grant        GM_getValue
// @grant        GM_setValue
// @grant        GM_registerMenuCommand
// @connect      *
// ==/UserScript==

(function () {
    'use strict';

    // The Collection route refuses payloads over 24 MiB; batches stay well below that.
    const batchLimit = 20 * 1024 * 1024;
    const linkPattern = /(magnet:\?[^\s"'<>]+|ed2k:\/\/\|file\|[^\s"'<>]+?\|\/)/gi;

    function toast(message) {
        let box = document.getElementById('emby115OfflineToast');
        if (!box) {
            box = document.createElement('div');
            box.id = 'emby115OfflineToast';
            box.style.cssText = 'position:fixed;right:1em;bottom:1em;z-index:2147483647;max-width:28em;padding:.8em;background:#222;color:#fff;font:14px sans-serif;border-radius:4px;white-space:pre-wrap;';
            box.addEventListener('click', () => box.remove());
            document.body.appendChild(box);
        }
        box.textContent = message;
    }

    function settings() {
        return { server: GM_getValue('server', '').replace(/\/+$/, ''), apiKey: GM_getValue('apiKey', '') };
    }

    function configure() {
        const current = settings();
        const server = prompt('Emby 服务器地址（例如 http://127.0.0.1:8096）', current.server);
        if (server === null) return;
        const apiKey = prompt('Emby API Key', current.apiKey);
        if (apiKey === null) return;
        GM_setValue('server', server.trim());
        GM_setValue('apiKey', apiKey.trim());
        toast('设置已保存。');
    }

    function request(method, url, options) {
        return new Promise((resolve, reject) => GM_xmlhttpRequest(Object.assign({
            method,
            url,
            onload: response => response.status >= 200 && response.status < 300 ? resolve(response) : reject(new Error('HTTP ' + response.status)),
            onerror: () => reject(new Error('无法连接 ' + url)),
            ontimeout: () => reject(new Error('连接超时 ' + url))
        }, options)));
    }

    function api(method, path, body) {
        const { server, apiKey } = settings();
        if (!server || !apiKey) return Promise.reject(new Error('请先在脚本菜单中设置 Emby 地址和 API Key。'));
        return request(method, `${server}/emby/115Offline/${path}`, {
            headers: { 'X-Emby-Token': apiKey, 'Content-Type': 'application/json' },
            data: body === undefined ? undefined : JSON.stringify(body)
        }).then(response => JSON.parse(response.responseText));
    }

    function meta(name) {
        const node = document.querySelector(`meta[property="${name}"], meta[name="${name}"]`);
        return node ? node.getAttribute('content') || '' : '';
    }

    // Every magnet and ed2k link in the page: link targets, form values and the visible text.
    function pageLinks() {
        const found = [];
        document.querySelectorAll('a[href^="magnet:"], a[href^="ed2k:"]').forEach(a => found.push(a.getAttribute('href')));
        document.querySelectorAll('input, textarea').forEach(input => found.push(...(input.value.match(linkPattern) || [])));
        found.push(...(document.body.innerText.match(linkPattern) || []));
        return [...new Set(found.map(link => link.trim()))];
    }

    function sendPage() {
        const title = (meta('og:title') || (document.querySelector('h1') || {}).textContent || document.title).trim();
        const dateNode = document.querySelector('time[datetime]');
        const date = dateNode ? dateNode.getAttribute('datetime') : ((document.body.innerText.match(/(?:19|20)\d{2}-\d{2}-\d{2}/) || [''])[0]);
        const payload = {
            Title: title,
            OriginalTitle: document.title.trim(),
            Year: date.slice(0, 4),
            ReleaseDate: date.slice(0, 10),
            Description: meta('og:description') || meta('description'),
            Links: pageLinks(),
            SourceUrl: location.href,
            PosterUrl: meta('og:image')
        };
        toast(`正在提交 ${payload.Links.length} 条链接……`);
        api('POST', 'Submit', { Payload: JSON.stringify(payload) })
            .then(result => { toast(result.Message); if (result.Success) return uploadArtwork(); })
            .catch(error => toast(error.message));
    }

    // The magnet and ed2k strings an /api/items entry holds, at any depth.
    function itemLinks(value) {
        if (typeof value === 'string') return /^(magnet:\?|ed2k:\/\/)/i.test(value.trim()) ? [value.trim()] : [];
        if (value && typeof value === 'object') return Object.values(value).flatMap(itemLinks);
        return [];
    }

    function toPayload(item) {
        const date = String(item.date || '');
        return {
            Title: item.title || item.code,
            OriginalTitle: item.title || '',
            SourceKey: 'ltx:' + item.code,
            SourceUrl: location.origin + '/',
            PosterUrl: item.cover || '',
            ReleaseDate: date,
            Year: date.slice(0, 4),
            Studio: item.maker || '',
            Actors: Array.isArray(item.actors) ? item.actors.map(String) : [],
            Rating: Number(item.score) || 0,
            Votes: Number(item.votes) || 0,
            Links: [...new Set(itemLinks(item))]
        };
    }

    const wait = ms => new Promise(resolve => setTimeout(resolve, ms));

    async function waitForQueue() {
        for (;;) {
            const status = await api('GET', 'Collection');
            toast(`全站采集：${status.State || '无队列'}，完成 ${status.Done}/${status.Total}，失败 ${status.Failed}。\n${status.LastMessage}`);
            if (status.State !== 'running' && status.State !== 'paused') return status;
            await wait(5000);
        }
    }

    async function collectSite() {
        try {
            toast('正在读取全站作品列表……');
            const response = await fetch(location.origin + '/api/items', { credentials: 'include' });
            if (!response.ok) throw new Error('全站列表返回 HTTP ' + response.status);
            const items = ((await response.json()).items || [])
                .filter(item => item && item.code && /^[A-Za-z0-9_-]{1,80}$/.test(String(item.code)))
                .map(toPayload)
                .filter(item => item.Links.length > 0);
            if (!items.length) throw new Error('全站列表中没有带磁力或ed2k链接的作品。');
            // One queue runs at a time, so each batch waits for the one before it.
            const batches = [[]];
            let size = 0;
            for (const item of items) {
                const itemSize = JSON.stringify(item).length + 1;
                if (size + itemSize > batchLimit && batches[batches.length - 1].length) { batches.push([]); size = 0; }
                batches[batches.length - 1].push(item);
                size += itemSize;
            }
            for (const batch of batches) {
                const prepared = await api('POST', 'Collection', { Payload: JSON.stringify({ Action: 'prepare', Items: batch }) });
                if (!prepared.Success) throw new Error(prepared.Message);
                const status = await waitForQueue();
                if (status.State === 'cancelled') return;
            }
            await uploadArtwork();
        } catch (error) {
            toast(error.message);
        }
    }

    function toBase64(buffer) {
        const bytes = new Uint8Array(buffer);
        let binary = '';
        for (let i = 0; i < bytes.length; i += 0x8000) binary += String.fromCharCode.apply(null, bytes.subarray(i, i + 0x8000));
        return btoa(binary);
    }

    // Posters the server could not fetch itself are fetched by the browser and posted back.
    async function uploadArtwork() {
        let after = 0, sent = 0;
        do {
            const page = await api('GET', 'ArtworkCandidates?After=' + after);
            for (const work of page.Works) {
                try {
                    const image = await request('GET', work.PosterUrl, { responseType: 'arraybuffer', headers: { Referer: location.origin + '/' } });
                    const result = await api('POST', 'Artwork', { Payload: JSON.stringify({ WorkId: work.Id, PosterData: toBase64(image.response) }) });
                    if (result.Success) sent++;
                } catch (error) {
                    // A poster that cannot be fetched stays a candidate for the next run.
                }
            }
            after = page.NextAfter;
        } while (after !== 0);
        if (sent) toast(`已补传 ${sent} 张封面。`);
    }

    GM_registerMenuCommand('发送当前作品到115', sendPage);
    GM_registerMenuCommand('采集全站到115', collectSite);
    GM_registerMenuCommand('补传封面', () => uploadArtwork().catch(error => toast(error.message)));
    GM_registerMenuCommand('设置 Emby 地址和 API Key', configure);
})();
